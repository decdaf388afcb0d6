/*
 * Lists running programs grouped by name and path, lets the user filter the list, and adds the
 * selected program to the blacklist by name or by path. Process enumeration runs through
 * Background.Run, and its result replaces the rows field. Fill redraws the list view from rows
 * using the current filter text, and the buttons follow the single selected row. Blocking builds a
 * rule, asks for confirmation and hands the rule to the owner. On success it drops every row that
 * the rule matches. The window place, list layout and settings are saved on closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace TrayProcessSniper
{
    internal class PickerForm : PlacedForm
    {
        private readonly SniperContext owner;
        private readonly TextBox filter;
        private readonly SortableList list;
        private readonly Button byName;
        private readonly Button byPath;

        /// <summary>
        /// Each row holds the name, the copy count as text and the path. Fill always filters from
        /// this list and never from the list view.
        /// </summary>
        private List<string[]> rows = new List<string[]>();

        #region running programs

        /// <summary>
        /// Groups processes by a case-insensitive name|path key; three notepad processes from the
        /// same folder become one row with a copy count of "3". The current process and names in
        /// Blacklist.Protected are skipped. Any process that throws while being read is silently
        /// left out.
        /// </summary>
        private static List<string[]> RunningPrograms()
        {
            var own = Process.GetCurrentProcess().Id;
            var found = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == own || Blacklist.Protected.Contains(p.ProcessName)) continue;
                    var path = Native.ProcessPath(p.Id);
                    string key = p.ProcessName + "|" + path;
                    int n;
                    counts.TryGetValue(key, out n);
                    counts[key] = n + 1;
                    // Every process under the same key has the same name and path, so overwriting
                    // the entry loses nothing; the empty middle slot is replaced with the count
                    // below.
                    found[key] = new[] { p.ProcessName, "", path };
                }
                catch (Exception) { }
            }
            return found.Select(kv => new[] { kv.Value[0], counts[kv.Key].ToString(), kv.Value[2] }).ToList();
        }

        #endregion

        public PickerForm(SniperContext owner, Settings settings)
            : base(settings, "picker", "add a running program to the blacklist")
        {
            this.owner = owner;
            MinimumSize = new System.Drawing.Size(Px(480), Px(300));

            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                Padding = new Padding(Px(12), Px(12), Px(12), Px(8))
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.Controls.Add(new Label { Text = "Filter:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            filter = new TextBox { Dock = DockStyle.Fill };
            filter.TextChanged += (s, e) => Fill();
            top.Controls.Add(filter, 1, 0);

            list = new SortableList("picker", settings,
                new[] { "Program", "Copies", "Path" },
                new[] { false, true, false }, new[] { false, false, true }, 0, false);
            // With single selection, Selected can safely take the first selected item as the whole
            // selection.
            list.View.MultiSelect = false;
            list.View.SelectedIndexChanged += (s, e) => UpdateButtons();
            // A double-click blocks by name, which the button state allows whenever a row is
            // selected.
            list.View.DoubleClick += (s, e) => Block(false);

            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(Px(12), Px(8), Px(12), 0),
                Text = "By name ends the program wherever it runs from; by path, only from that folder."
            };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(Px(12), Px(4), Px(12), Px(12))
            };
            var close = new Button { Text = "Close", AutoSize = true };
            close.Click += (s, e) => Close();
            byPath = new Button { Text = "Block by path", AutoSize = true };
            byPath.Click += (s, e) => Block(true);
            byName = new Button { Text = "Block by name", AutoSize = true };
            byName.Click += (s, e) => Block(false);
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            refresh.Click += (s, e) => Reload();
            // In a right-to-left flow the first control added sits rightmost: Close, then Block by
            // path, Block by name, and Refresh at the far left.
            buttons.Controls.AddRange(new Control[] { close, byPath, byName, refresh });

            CancelButton = close;
            // Controls added later are docked first, so buttons sits at the very bottom with hint
            // above it, top sits above the rules, and the list view fills the space that remains.
            Controls.Add(list.View);
            Controls.Add(StructuralRule(DockStyle.Top));
            Controls.Add(StructuralRule(DockStyle.Bottom));
            Controls.Add(top);
            Controls.Add(hint);
            Controls.Add(buttons);

            RestorePlace(Px(760), Px(520));
            // Loading waits until Shown, so the window appears before the processes are
            // enumerated.
            Shown += (s, e) => { Reload(); filter.Focus(); };
            FormClosing += (s, e) => { SetPlace(); list.SaveLayout(); SaveSettings(); };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F5) { Reload(); e.Handled = true; } };
        }

        #region list

        private void Reload()
        {
            // The first function runs in the background and the second receives its result.
            // IsDisposed is checked because the window may close before enumeration finishes.
            Background.Run(() => RunningPrograms(), found =>
            {
                if (IsDisposed) return;
                rows = found;
                Fill();
            });
        }

        private void Fill()
        {
            var text = filter.Text.Trim();
            // An empty filter shows every row. Otherwise a row is kept if its name or path
            // contains the text, ignoring case, so "note" matches notepad.exe; the Copies column
            // is never searched.
            list.Fill(rows.Where(row => text == ""
                || row[0].IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || row[2].IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0));
            UpdateButtons();
        }

        #endregion

        #region blocking

        /// <summary>
        /// Returns the three cell texts of the selected item, or null when nothing is selected.
        /// </summary>
        private string[] Selected()
        {
            if (list.View.SelectedItems.Count == 0) return null;
            var item = list.View.SelectedItems[0];
            return new[] { item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text };
        }

        private void UpdateButtons()
        {
            var row = Selected();
            byName.Enabled = row != null;
            // Blocking by path needs a non-empty path; blocking by name needs only a selection.
            byPath.Enabled = row != null && row[2] != "";
        }

        private void Block(bool usePath)
        {
            var row = Selected();
            if (row == null) return;
            // RuleFor returns null for text it cannot express as a rule, which the message below
            // explains.
            string rule = Blacklist.RuleFor(usePath ? row[2] : row[0]);
            if (rule == null)
            {
                MessageBox.Show("This path has a # or // after a space, which the blacklist reads as the start of a comment. Block it by name instead.",
                    "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var confirm = MessageBox.Show(
                "Add " + rule + " to the blacklist?\n\nCopies running now are ended too, unless monitoring is paused.",
                "Process Sniper", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
            // The callback gets null on success or an error message. The error is shown even if
            // the window has closed, but the rows are pruned only while it is open.
            owner.AddToBlacklist(rule, error =>
            {
                if (error != null)
                {
                    MessageBox.Show(error, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (IsDisposed) return;
                var rules = new List<string> { rule };
                // Reuses IsBlacklisted with a one-rule list, so a rule by name removes that name's
                // rows for every path. Because the rows are dropped from the rows field, changing
                // the filter does not bring them back until the next Reload.
                rows = rows.Where(r => !Blacklist.IsBlacklisted(rules, r[0], r[2])).ToList();
                Fill();
            });
        }
        #endregion
    }
}
