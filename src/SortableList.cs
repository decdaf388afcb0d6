using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TrayProcessSniper {
    // Sortable columns plus resizable ones that stay as they were put. A list that
    // was never resized is fitted to its contents the first time it is filled.
    internal class SortableList {
        public readonly ListView View;
        private readonly string name;
        private readonly Settings settings;
        private readonly string[] headings;
        private readonly bool[] numeric;
        // Cells whose text is data rather than a label: shown in DataFont
        private readonly bool[] data;

        // Where each divider was put; null stands for one that was never moved
        private readonly int?[] userWidths;
        private int sortColumn;
        private bool descending;
        private bool fitted;

        public const int CellTipDelayMs = 500;

        private readonly ToolTip cellTip = new ToolTip { ShowAlways = true };
        private readonly Timer cellTimer = new Timer { Interval = CellTipDelayMs };
        // The cell the mouse is over, as (column, item index), and the one still in the
        // shadow of a click or a key press. A cell stays silent until the mouse leaves
        // it or touches another one.
        private Point cell = new Point(-1, -1);
        private Point quietCell = new Point(-1, -1);
        // The hover text is up now
        private bool tipShown;

        public SortableList(string name, Settings settings, string[] headings, bool[] numeric, bool[] data,
                int defaultSortColumn, bool defaultDescending) {
            this.name = name;
            this.settings = settings;
            this.headings = headings;
            this.numeric = numeric;
            this.data = data;
            View = new HeaderWatchingListView {
                Dock = DockStyle.Fill,
                View = System.Windows.Forms.View.Details,
                FullRowSelect = true,
                HideSelection = false,
                BorderStyle = BorderStyle.None
            };
            foreach (string heading in headings) View.Columns.Add(heading);
            userWidths = new int?[headings.Length];
            var dragged = settings.GetStr("dialogs", name + "_dragged_widths", "").Split(',');
            for (int column = 0; column < headings.Length && column < dragged.Length; column++) {
                int width;
                // Empty or out-of-range entries leave the column unmoved, so it is fitted like one
                // never dragged. SaveLayout writes an empty entry for each unmoved column, which
                // keeps the positions lined up.
                if (int.TryParse(dragged[column], out width) && width >= 20 && width <= 5000) userWidths[column] = width;
            }
            // Clamped to an existing column, in case the headings changed since the setting was
            // saved.
            sortColumn = settings.GetInt("dialogs", name + "_sort_column", defaultSortColumn, 0, headings.Length - 1);
            descending = settings.GetBool("dialogs", name + "_sort_descending", defaultDescending);
            View.ColumnClick += (sender, e) => {
                // A newly chosen column starts descending when numeric and ascending when text;
                // choosing the same column again flips it.
                descending = e.Column == sortColumn ? !descending : numeric[e.Column];
                sortColumn = e.Column;
                Sort();
            };
            var watchingView = (HeaderWatchingListView)View;
            watchingView.DividerDragged += column => {
                if (column >= 0 && column < headings.Length) userWidths[column] = View.Columns[column].Width;
            };
            watchingView.DividerDoubleClicked += column => {
                if (column < 0 || column >= headings.Length) return;
                int width = FitWidth(column);
                // A double-clicked width counts as put by the user, so Fit will not shrink it
                // later.
                userWidths[column] = width;
                View.Columns[column].Width = width;
            };
            WatchCells();
        }

        // Shows a cell's full text when the mouse rests on a cell whose text is cut off.
        private void WatchCells() {
            cellTimer.Tick += (sender, e) => {
                cellTimer.Stop();
                ShowCellTip();
            };
            // A cell only answers a pointer that has come to rest on it; a click,
            // a scroll or a key cuts the wait short
            View.MouseMove += (sender, e) => {
                Point over = CellAt(e.Location);
                // Moving within the same cell neither hides the tip nor restarts the wait.
                if (over == cell) return;
                HideCellTip();
                cell = over;
                // Leaving the silenced cell lifts its silence for good.
                if (over != quietCell) quietCell = new Point(-1, -1);
                if (over.X >= 0) cellTimer.Start();
            };
            View.MouseLeave += (sender, e) => {
                HideCellTip();
                cell = new Point(-1, -1);
            };
            // Clicking on, or scrolling over, a cell means its answer is no longer the
            // point, so it stays silent until the mouse moves to another cell
            MouseEventHandler quiet = (sender, e) => {
                HideCellTip();
                quietCell = cell;
            };
            View.MouseDown += quiet;
            View.MouseWheel += quiet;
            View.KeyDown += (sender, e) => {
                HideCellTip();
                quietCell = cell;
            };
            // The timer and tooltip belong to no container, so they are disposed along with the
            // view.
            View.Disposed += (sender, e) => {
                cellTimer.Dispose();
                cellTip.Dispose();
            };
        }

        // The cell under a point, as (column, item index); a point over no item is nobody's
        private Point CellAt(Point point) {
            var info = View.HitTest(point);
            // Headers and empty space give (-1, -1), which starts no wait.
            if (info.Item == null || info.SubItem == null) return new Point(-1, -1);
            return new Point(info.Item.SubItems.IndexOf(info.SubItem), info.Item.Index);
        }

        private void ShowCellTip() {
            // Fill may have replaced the rows while the timer ran, so the index is checked again.
            if (cell.X < 0 || cell == quietCell || cell.Y >= View.Items.Count) return;
            var item = View.Items[cell.Y];
            // A row may have fewer cells than there are columns.
            if (cell.X >= item.SubItems.Count) return;
            string text = item.SubItems[cell.X].Text;
            int cellLeft = item.SubItems[cell.X].Bounds.X;
            var font = data[cell.X] ? App.DataFont : View.Font;
            int textWidth = Measure(text, font);
            if (!IsCutOff(textWidth, View.Font.Height, cellLeft, View.Columns[cell.X].Width, View.ClientSize.Width)) return;
            // Beside the pointer, just below it - not under its tip
            Point at = View.PointToClient(Cursor.Position);
            // Lowered by two thirds of the cursor's height so the tip does not sit under the
            // cursor.
            cellTip.Show(text, View, at.X, at.Y + (Cursor.Current ?? Cursors.Default).Size.Height * 2 / 3);
            tipShown = true;
        }

        private void HideCellTip() {
            cellTimer.Stop();
            if (!tipShown) return;
            cellTip.Hide(View);
            tipShown = false;
        }

        // Short of room: either wider than the column allows for, or reaching past the
        // edge of the part of the panel left to be seen
        public static bool IsCutOff(int textWidth, int fontHeight, int cellLeft, int columnWidth, int visibleRight) {
            // The margin is three quarters of a font height. With height 16 the margin is 12, so
            // text 90 wide in a 100-wide column counts as cut off (102 > 100).
            int margin = fontHeight * 3 / 4;
            if (textWidth + margin > columnWidth) return true;
            return cellLeft + textWidth + margin > visibleRight;
        }

        // Replaces the rows and sorts them; the columns are fitted once
        public void Fill(IEnumerable<string[]> rows) {
            View.BeginUpdate();
            View.Items.Clear();
            // Sub-items keep their own font only when the item's style is not used for them
            bool dataShown = data.Any(d => d);
            foreach (var row in rows) {
                // Sub-item fonts are ignored while the item's style is used for them, so that is
                // turned off only when some column shows data.
                var item = new ListViewItem(row) { UseItemStyleForSubItems = !dataShown };
                for (int column = 0; column < data.Length && column < item.SubItems.Count; column++)
                    if (data[column]) item.SubItems[column].Font = App.DataFont;
                View.Items.Add(item);
            }
            Sort();
            View.EndUpdate();
            // Fit does nothing before the handle exists and leaves fitted false, so the next Fill
            // tries again.
            if (!fitted) Fit();
        }

        private void Sort() {
            View.ListViewItemSorter = new RowComparer(sortColumn, descending, numeric[sortColumn]);
            View.Sort();
            for (int column = 0; column < headings.Length; column++)
                View.Columns[column].Text = headings[column] + (column == sortColumn ? (descending ? "  ▼" : "  ▲") : "");
            // After every sort the list is scrolled back to its first row.
            if (View.Items.Count > 0) View.Items[0].EnsureVisible();
        }

        private void Fit() {
            if (View.Columns.Count == 0 || !View.IsHandleCreated) return;
            var widths = new int[headings.Length];
            for (int column = 0; column < headings.Length; column++)
                widths[column] = userWidths[column] ?? FitWidth(column);
            // When the columns overflow, the widest unmoved column gives up the difference
            int roomToBeUsed = View.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            int over = widths.Sum() - roomToBeUsed;
            if (over > 0) {
                int widest = -1;
                for (int column = 0; column < widths.Length; column++)
                    if (userWidths[column] == null && (widest < 0 || widths[column] > widths[widest])) widest = column;
                // Columns 100, 300 (unmoved) and 150 with 400 of room overflow by 150, so the 300
                // drops to 150. It never goes below four font heights, and when every column was
                // moved nothing shrinks.
                if (widest >= 0) widths[widest] = Math.Max(View.Font.Height * 4, widths[widest] - over);
            }
            View.BeginUpdate();
            for (int column = 0; column < widths.Length; column++)
                if (View.Columns[column].Width != widths[column]) View.Columns[column].Width = widths[column];
            View.EndUpdate();
            fitted = true;
        }

        // What clears the longest text in a column - heading, or one item in the column,
        // whichever reaches farthest - with a font height to spare
        private int FitWidth(int column) {
            int spare = View.Font.Height;
            int width = Measure(View.Columns[column].Text, View.Font) + spare;
            // Data cells are measured in the font they are shown in
            var font = data[column] ? App.DataFont : View.Font;
            // A row may have fewer cells than there are columns.
            foreach (ListViewItem item in View.Items)
                if (column < item.SubItems.Count) width = Math.Max(width, Measure(item.SubItems[column].Text, font) + spare);
            return width;
        }

        // A text's width, with '&' taken literally
        private static int Measure(string text, Font font) {
            return TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPrefix).Width;
        }

        public void SaveLayout() {
            settings.Set("dialogs", name + "_dragged_widths", string.Join(",",
                userWidths.Select(w => w == null ? "" : w.Value.ToString()).ToArray()));
            settings.SetInt("dialogs", name + "_sort_column", sortColumn);
            settings.SetBool("dialogs", name + "_sort_descending", descending);
        }

        private class RowComparer : IComparer {
            private readonly int column;
            private readonly bool descending;
            private readonly bool numeric;
            public RowComparer(int column, bool descending, bool numeric) {
                this.column = column;
                this.descending = descending;
                this.numeric = numeric;
            }
            public int Compare(object a, object b) {
                // A row that lacks the column sorts as if its cell were empty.
                string left = column < ((ListViewItem)a).SubItems.Count ? ((ListViewItem)a).SubItems[column].Text : "";
                string right = column < ((ListViewItem)b).SubItems.Count ? ((ListViewItem)b).SubItems[column].Text : "";
                int result;
                if (numeric) {
                    long l, r;
                    // Text that does not parse counts as 0 and sorts among the zeros.
                    long.TryParse(left, out l);
                    long.TryParse(right, out r);
                    result = l.CompareTo(r);
                } else {
                    result = string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
                }
                // Equal cells fall back to the first column, so the order of ties is stable.
                if (result == 0) result = string.Compare(((ListViewItem)a).SubItems[0].Text, ((ListViewItem)b).SubItems[0].Text,
                    StringComparison.CurrentCultureIgnoreCase);
                // Negating the whole result reverses the tie-break as well.
                return descending ? -result : result;
            }
        }

        // Reports the end of a divider drag and a double-click on a divider, which only
        // the header's notifications carry.
        private class HeaderWatchingListView : ListView {
            private const int WmNotify = 0x4E;
            private const int HdnEndTrackA = -307, HdnEndTrackW = -327;
            private const int HdnDividerDblClickA = -305, HdnDividerDblClickW = -325;

            public event Action<int> DividerDragged;
            public event Action<int> DividerDoubleClicked;

            protected override void WndProc(ref Message m) {
                // The list view handles the notification first, so the column has its own reaction
                // before ours is queued.
                base.WndProc(ref m);
                if (m.Msg != WmNotify || m.LParam == IntPtr.Zero) return;
                // The notification code sits after NMHDR's window handle and id, two pointer-sized
                // fields; the header's column index follows at three pointer sizes, as NMHDR is
                // padded to that on both 32- and 64-bit.
                int code = Marshal.ReadInt32(m.LParam, 2 * IntPtr.Size);
                // Both the ANSI and the Unicode forms are accepted, since the header may send
                // either.
                if (code != HdnEndTrackA && code != HdnEndTrackW && code != HdnDividerDblClickA && code != HdnDividerDblClickW) return;
                int column = Marshal.ReadInt32(m.LParam, 3 * IntPtr.Size);
                bool drag = code == HdnEndTrackA || code == HdnEndTrackW;
                // Outside the message handling: the column is not settled at its final
                // size until this one has unwound
                BeginInvoke(new Action(() => {
                    var handler = drag ? DividerDragged : DividerDoubleClicked;
                    if (handler != null) handler(column);
                }));
            }
        }
    }
}
