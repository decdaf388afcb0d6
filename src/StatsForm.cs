/*
 * shows what History holds: totals per program in the left pane and every logged attempt in the
 * right, filled by RefreshData when the window is first shown, on F5 and from the Refresh button.
 * Actions that change state, such as clearing data, allowing a program, removing a rule or
 * restarting without administrator rights, are handed to the SniperContext owner. The window's
 * bounds come from the "viewer" place, the splitter from its own setting once the window has a
 * size, and all of it, with both lists' layouts, is saved when the form closes
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TrayProcessSniper {
  // the stats and logs window: terminations per program on the left, the
  // log of every attempt on the right
  internal class StatsForm : PlacedForm {
    private readonly SniperContext owner;
    private readonly History history;
    private readonly SplitContainer split;
    private readonly SortableList totalsList;
    private readonly SortableList logList;
    private readonly ToolStripStatusLabel stateLabel;
    private readonly ToolStripStatusLabel countLabel;
    private readonly ToolStripStatusLabel failedLabel;
    /// <summary>
    /// false until the Shown handler has placed the splitter, so closing earlier doesn't save the
    /// splitter's default distance
    /// </summary>
    private bool splitRestored;

    public StatsForm(SniperContext owner, Settings settings, History history) : base(settings, "viewer", "stats and logs") {
      this.owner = owner;
      this.history = history;
      // set before RestorePlace, which clamps the saved size to it
      MinimumSize = new Size(Px(560), Px(300));

      var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(Px(12), Px(2), Px(12), Px(2)) };
      var refreshButton = new ToolStripButton("Refresh") { ToolTipText = "Read the history again (F5)" };
      refreshButton.Click += (s, e) => RefreshData();
      var clearButton = new ToolStripButton("Clear stats and logs") { ToolTipText = "Delete all statistics and logs" };
      clearButton.Click += (s, e) => owner.ClearData();
      toolbar.Items.Add(refreshButton);
      toolbar.Items.Add(new ToolStripSeparator());
      toolbar.Items.Add(clearButton);
      if (Branding.IsListed) {
        var aboutButton = new ToolStripButton("About") { Alignment = ToolStripItemAlignment.Right, ToolTipText = "About Process Sniper (F1)" };
        aboutButton.Click += (s, e) => owner.ShowAbout(this);
        toolbar.Items.Add(aboutButton);
      }

      var status = new StatusStrip { SizingGrip = true, ShowItemToolTips = true };
      stateLabel = new ToolStripStatusLabel();
      countLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleRight };
      failedLabel = new ToolStripStatusLabel { ForeColor = Color.Firebrick };
      AddCopyMenu(stateLabel);
      AddCopyMenu(countLabel);
      AddCopyMenu(failedLabel);
      status.Items.Add(stateLabel);
      status.Items.Add(countLabel);
      status.Items.Add(failedLabel);
      if (App.IsAdministrator) status.Items.Add(AdministratorLabel());

      split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = Px(5) };
      totalsList = new SortableList("totals", settings, new[] { "Program", "Terminations" },
        new[] { false, true }, new bool[2], 1, true);
      // the column order matters: RowMenu reads the program from column 1, the rule from 3 and the
      // path from 4
      logList = new SortableList("log", settings, new[] { "Time", "Program", "Result", "Rule", "Path", "Started by" },
        new bool[6], new[] { false, false, false, true, true, true }, 0, true);
      split.Panel1.Controls.Add(totalsList.View);
      split.Panel2.Controls.Add(logList.View);
      totalsList.View.ContextMenuStrip = RowMenu(totalsList.View, false);
      logList.View.ContextMenuStrip = RowMenu(logList.View, true);

      // docked controls lay out in reverse order of adding, so the status strip and toolbar take
      // the outer edges, the two rules sit inside them and the split fills what is left
      Controls.Add(split);
      Controls.Add(StructuralRule(DockStyle.Top));
      Controls.Add(StructuralRule(DockStyle.Bottom));
      Controls.Add(toolbar);
      Controls.Add(status);
      RestorePlace(Px(1100), Px(520));

      Shown += (s, e) => {
        // the splitter can only be placed once the window has its size
        int maximum = Math.Max(Px(150), Width - Px(150));
        // a value under "dialogs" wins, else the one under "panels", else 360 design pixels
        int distance = settings.GetInt("dialogs", "viewer_sash_split",
          settings.GetInt("panels", "viewer_split", Px(360), Px(150), maximum), Px(150), maximum);
        // the split can be narrower than the form; with a 700-wide split a saved 900 becomes 550,
        // never below Panel1MinSize
        split.SplitterDistance = Math.Min(distance, Math.Max(split.Panel1MinSize, split.Width - Px(150)));
        splitRestored = true;
        // the lists stay empty until this first refresh
        RefreshData();
      };
      FormClosing += (s, e) => SavePlace();
      KeyDown += OnKey;
    }

    private ToolStripStatusLabel AdministratorLabel() {
      var label = new ToolStripStatusLabel("⛨ Administrator") {
        Font = new Font(Font, FontStyle.Bold),
        ForeColor = Color.Firebrick,
        IsLink = true,
        LinkBehavior = LinkBehavior.NeverUnderline,
        LinkColor = Color.Firebrick,
        ActiveLinkColor = Color.Firebrick,
        VisitedLinkColor = Color.Firebrick,
        ToolTipText = "Process Sniper is running as administrator: the programs it starts (Notepad, Explorer) have administrator rights too.\nClick to restart it without them; it then finds new programs by checking four times a second."
      };
      label.Click += (s, e) => owner.RestartWithoutAdministrator();
      return label;
    }

    private void OnKey(object sender, KeyEventArgs e) {
      if (e.KeyCode == Keys.F5) {
        RefreshData();
        e.Handled = true;
      } else if (e.KeyCode == Keys.F1 && Branding.IsListed) {
        owner.ShowAbout(this);
        e.Handled = true;
      } else if (e.KeyCode == Keys.Escape) {
        Close();
        e.Handled = true;
      }
    }

    public void RefreshData() {
      var totals = history.Totals();
      totalsList.Fill(totals.Select(kv => new[] { kv.Key, kv.Value.ToString() }));
      var log = history.LogSnapshot();
      logList.Fill(log.Select(entry => new[] {
        entry.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        entry.Process, entry.Status, entry.Rule, entry.Path, entry.Parent ?? "" }));
      stateLabel.Text = owner.StateText;
      // only an exact "Success" status counts as a success; any other value, including an empty
      // one, is a failed attempt
      int failed = log.Count(entry => entry.Status != "Success");
      // with totals of 3 and 2 for two programs this reads "5 terminations of 2 programs in the
      // stats"
      countLabel.Text = totals.Values.Sum() + " terminations of " + totals.Count + " programs in the stats";
      // an empty text clears the warning when nothing failed
      failedLabel.Text = failed > 0 ? "⚠ " + failed + " failed attempts in the log" : "";
    }

    // the menu of a row: allowing its program for a while and, in the log,
    // its rule and its path
    private ContextMenuStrip RowMenu(ListView view, bool isLog) {
      var menu = new ContextMenuStrip();
      // the items are rebuilt on every opening from the first selected row, and the menu doesn't
      // open when nothing is selected
      menu.Opening += (s, e) => {
        menu.Items.Clear();
        if (view.SelectedItems.Count == 0) {
          e.Cancel = true;
          return;
        }
        var row = view.SelectedItems[0];
        // the program is column 0 in the totals and column 1 in the log
        var name = row.SubItems[isLog ? 1 : 0].Text;
        // the name is captured for this opening, so a refresh that reorders rows before the click
        // doesn't change the target
        menu.Items.Add("Allow " + name + " for 15 minutes", null, (s2, e2) => owner.AllowFor(name, 15));
        menu.Items.Add("Allow " + name + " for 1 hour", null, (s2, e2) => owner.AllowFor(name, 60));
        if (!isLog) return;
        var rule = row.SubItems[3].Text;
        var path = row.SubItems[4].Text;
        menu.Items.Add(new ToolStripSeparator());
        // a log row without a rule still shows the item, disabled
        var remove = menu.Items.Add(rule == "" ? "Remove the rule from the blacklist" : "Remove " + rule + " from the blacklist", null, (s2, e2) => RemoveRule(rule));
        remove.Enabled = rule != "";
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Copy the path", null, (s2, e2) => Clipboard.SetText(path)).Enabled = path != "";
        menu.Items.Add("Open the folder", null, (s2, e2) => OpenFolder(path)).Enabled = path != "";
      };
      // a right click selects the row under the mouse first
      view.MouseDown += (s, e) => {
        if (e.Button != MouseButtons.Right) return;
        var item = view.HitTest(e.Location).Item;
        // a right click on a row already selected keeps the current selection, whose first row the
        // menu uses
        if (item == null || item.Selected) return;
        view.SelectedItems.Clear();
        item.Selected = true;
      };
      return menu;
    }

    private void RemoveRule(string rule) {
      var answer = MessageBox.Show("Remove " + rule + " from the blacklist?\n\nThe programs it matched can run again, unless another rule matches them.", "Process Sniper", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (answer != DialogResult.Yes) return;
      // the callback gets an error text or null; only an error is shown
      owner.RemoveFromBlacklist(rule, error => {
        if (error != null) MessageBox.Show(error, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Information);
      });
    }

    private static void OpenFolder(string path) {
      try {
        // an existing file is opened with Explorer's /select so it is highlighted; otherwise its
        // folder is opened if it still exists
        if (File.Exists(path))
          Process.Start("explorer.exe", "/select,\"" + path + "\"");
        else if (Directory.Exists(Path.GetDirectoryName(path)))
          Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\"");
        else
          MessageBox.Show("The folder " + Path.GetDirectoryName(path) + " isn't there any more.", "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Information);
      } catch (Exception exception) {
        // any exception, such as from starting Explorer, ends in a message instead of escaping the
        // menu click
        MessageBox.Show("⚠ Couldn't open the folder:\n" + exception.Message, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
    }

    private void SavePlace() {
      SetPlace();
      if (splitRestored) settings.SetInt("dialogs", "viewer_sash_split", split.SplitterDistance);
      totalsList.SaveLayout();
      logList.SaveLayout();
      // runs after every value is set, so one save covers the place, the splitter and both layouts
      SaveSettings();
    }
  }
}
