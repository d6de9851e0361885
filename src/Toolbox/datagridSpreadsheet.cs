using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Toolbox
{
    /// <summary>
    /// Spreadsheet behaviour around a DataGridView: zebra rows, row numbers, a filter row (row 0),
    /// a context menu (copy, paste, filter, show/hide columns) and an undo list (Ctrl+Z, Ctrl+Y).
    /// </summary>
    public class datagridSpreadsheet : IDisposable
    {
        public DataGridViewCellStyle cellstyleZebraWhite = new DataGridViewCellStyle { BackColor = Color.White };
        public DataGridViewCellStyle cellstyleLocked = new DataGridViewCellStyle { BackColor = Color.Gainsboro, ForeColor = Color.DimGray };
        public DataGridViewCellStyle cellstyleFilter = new DataGridViewCellStyle { BackColor = Color.LightYellow, ForeColor = Color.Blue };
        private DataGridViewCellStyle cellstyleZebraGray = new DataGridViewCellStyle { BackColor = Color.FromArgb(238, 242, 247) };
        private DataGridViewCellStyle cellstyleHighlight = new DataGridViewCellStyle { BackColor = Color.Yellow };
        private DataGridViewCellStyle cellstyleHighlightRow = new DataGridViewCellStyle { BackColor = Color.PaleGreen };
        /// <summary>
        /// This empty style lets the column's style show through.
        /// </summary>
        private DataGridViewCellStyle cellstyleInherit = new DataGridViewCellStyle();

        private DataGridViewRow mfilterrow;

        /// <summary>
        /// Row 0 of the grid: one wildcard pattern a column ("*" for all), set by double-click or the menu item "Filter...".
        /// Null when it is not in the grid (Mono keeps the Index of a removed row).
        /// </summary>
        public DataGridViewRow filterrow
        {
            // mfilterrow stays set after its row is removed, so every use goes through this check,
            // and SetFilter then inserts a new row.
            get { return (mfilterrow != null && mfilterrow.DataGridView == DataGridView) ? mfilterrow : null; }
        }

        /// <summary>
        /// The grid's context menu, made by AddContextMenu.
        /// </summary>
        public ContextMenuStrip cmenu;

        /// <summary>
        /// When true, Paste fills each target cell through cell_copy_to_cell.
        /// </summary>
        public bool CopyWithCustomMethod = false;

        /// <summary>
        /// Raised after RunFilter has shown or hidden rows.
        /// </summary>
        public event EventHandler Filtered;

        /// <summary>
        /// Raised before the show/hide columns list is made: column -> display name; remove or rename entries.
        /// </summary>
        public event Action<Dictionary<DataGridViewColumn, string>> ValidateShowHideColumns;

        private Dictionary<DataGridViewRow, DataGridViewCellStyle> rowzebra = new Dictionary<DataGridViewRow, DataGridViewCellStyle>();
        private HashSet<DataGridViewRow> highlightedrows = new HashSet<DataGridViewRow>();
        private Dictionary<DataGridViewCell, DataGridViewCellStyle> highlightedcells = new Dictionary<DataGridViewCell, DataGridViewCellStyle>();
        private List<DataGridViewCell> copiedcells = new List<DataGridViewCell>();

        private class Change
        {
            public DataGridViewCell cell;
            public object oldvalue;
            public object newvalue;
        }

        /// <summary>
        /// The last entry of each list is the next step to undo or redo.
        /// </summary>
        private List<List<Change>> undos = new List<List<Change>>();
        private List<List<Change>> redos = new List<List<Change>>();
        /// <summary>
        /// The last value seen for each cell, used as the old value of its next change.
        /// </summary>
        private Dictionary<DataGridViewCell, object> knownvalues = new Dictionary<DataGridViewCell, object>();
        private List<Change> group;
        private int groupdepth;
        private bool recording;
        private bool replaying;

        public datagridSpreadsheet(DataGridView dgv)
        {
            DataGridView = dgv;
            dgv.CellBeginEdit += OnBeginEdit;
            dgv.CellValueChanged += OnCellValueChanged;
            dgv.CellDoubleClick += OnCellDoubleClick;
            dgv.KeyDown += OnKeyDown;
        }

        public DataGridView DataGridView { get; private set; }

        public virtual void Dispose()
        {
            EndUndoList();
            DataGridView.CellBeginEdit -= OnBeginEdit;
            DataGridView.CellValueChanged -= OnCellValueChanged;
            DataGridView.CellDoubleClick -= OnCellDoubleClick;
            DataGridView.KeyDown -= OnKeyDown;
            // Removing a handler that was never added does nothing.
            DataGridView.RowPostPaint -= OnRowPostPaint;
            if (cmenu != null)
            {
                DataGridView.ContextMenuStrip = null;
                cmenu.Dispose();
            }
        }

        /// <summary>
        /// True when the undo list holds a change.
        /// </summary>
        public virtual bool IsModified()
        {
            // Undoing every step makes this false, even though redo steps remain.
            return undos.Count > 0;
        }

        /// <summary>
        /// Fills the target cell from the source cell (used by Paste when CopyWithCustomMethod).
        /// </summary>
        protected virtual void cell_copy_to_cell(DataGridViewCell source, DataGridViewCell target)
        {
            target.Value = source.Value;
        }


        /// <summary>
        /// Colours the visible data rows alternately; cells with a style of their own keep it.
        /// </summary>
        public void ZebraThis()
        {
            rowzebra.Clear();
            // Rows and cells that have left the grid are dropped here; ToList is needed because
            // the dictionary cannot change while its keys are enumerated.
            highlightedrows.RemoveWhere(r => r.DataGridView != DataGridView);
            foreach (DataGridViewCell cell in highlightedcells.Keys.Where(c => c.DataGridView != DataGridView).ToList())
                highlightedcells.Remove(cell);
            int n = 0;
            foreach (DataGridViewRow row in DataGridView.Rows)
            {
                // Only visible data rows count, so the alternation stays even after filtering:
                // first white, second gray, and so on.
                if (row == filterrow || !row.Visible)
                    continue;
                rowzebra[row] = (n++ % 2 == 0) ? cellstyleZebraWhite : cellstyleZebraGray;
                RestyleFreeCells(row);
            }
        }

        /// <summary>
        /// Gives one cell its row's zebra look back (drops its own style and highlight).
        /// </summary>
        public void ZebraThis(DataGridViewCell cell)
        {
            if (cell.OwningRow == filterrow)
                return;
            highlightedcells.Remove(cell);
            cell.Style = RowLook(cell);
        }

        public void HighlightThis(DataGridViewRow row, bool highlight)
        {
            if (highlight)
                highlightedrows.Add(row);
            else
                highlightedrows.Remove(row);
            RestyleFreeCells(row);
        }

        /// <summary>
        /// Highlights a cell; unhighlighting gives back the style it had before.
        /// </summary>
        public void HighlightThis(DataGridViewCell cell, bool highlight)
        {
            if (highlight)
            {
                if (!highlightedcells.ContainsKey(cell))
                    highlightedcells[cell] = cell.HasStyle ? cell.Style : null;
                cell.Style = cellstyleHighlight;
            }
            else if (highlightedcells.TryGetValue(cell, out DataGridViewCellStyle before))
            {
                highlightedcells.Remove(cell);
                // A zebra style or none is replaced by the current row look, since the zebra may
                // have moved since the highlight.
                cell.Style = (before == null || IsZebraStyle(before)) ? RowLook(cell) : before;
            }
        }

        /// <summary>
        /// Shows row numbers in the row headers (data rows from 1; the filter row has none).
        /// </summary>
        public void EnableRowNumbers()
        {
            // Removing first means repeated calls attach the handler once.
            DataGridView.RowPostPaint -= OnRowPostPaint;
            DataGridView.RowPostPaint += OnRowPostPaint;
        }

        private void OnRowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            if (!DataGridView.RowHeadersVisible || DataGridView.Rows[e.RowIndex] == filterrow)
                return;
            // With the filter row at index 0, the row at index 1 is numbered 1; without it, the
            // row at index 0 is numbered 1.
            int number = e.RowIndex + (filterrow != null ? 0 : 1);
            Rectangle r = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, DataGridView.RowHeadersWidth - 2, e.RowBounds.Height);
            TextRenderer.DrawText(e.Graphics, number.ToString(), DataGridView.RowHeadersDefaultCellStyle.Font ?? DataGridView.Font, r,
                DataGridView.RowHeadersDefaultCellStyle.ForeColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        private void RestyleFreeCells(DataGridViewRow row)
        {
            foreach (DataGridViewCell cell in row.Cells)
            {
                if (!cell.HasStyle || IsZebraStyle(cell.Style))
                {
                    DataGridViewCellStyle look = RowLook(cell);
                    // The assignment is skipped when the cell already holds this style object.
                    if (!cell.HasStyle || cell.Style != look)
                        cell.Style = look;
                }
            }
        }

        // Zebra styles and empty styles are the row's; any other style was set on the cell on purpose.
        private bool IsZebraStyle(DataGridViewCellStyle s)
        {
            // A style with no back and fore colour counts as the row's, so cells given
            // cellstyleInherit by RowLook are restyled again on the next zebra pass.
            return s == cellstyleZebraWhite || s == cellstyleZebraGray || s == cellstyleHighlightRow || (s.BackColor.IsEmpty && s.ForeColor.IsEmpty);
        }

        // The look of a free cell: its row's zebra or row highlight; none where the column has its own background.
        private DataGridViewCellStyle RowLook(DataGridViewCell cell)
        {
            DataGridViewColumn col = cell.OwningColumn;
            // An empty style lets the column's own background show through, and the column's look
            // wins over both row highlight and zebra.
            if (col.HasDefaultCellStyle && !col.DefaultCellStyle.BackColor.IsEmpty)
                return cellstyleInherit;
            if (highlightedrows.Contains(cell.OwningRow))
                return cellstyleHighlightRow;
            // Rows without an entry, added or hidden since the last ZebraThis, look white.
            return rowzebra.TryGetValue(cell.OwningRow, out DataGridViewCellStyle s) ? s : cellstyleZebraWhite;
        }



        /// <summary>
        /// Puts the filter row in place as row 0, with "*" in each empty cell.
        /// </summary>
        public void SetFilter()
        {
            if (filterrow == null)
            {
                // Inserting at 0 moves every data row down one index.
                DataGridView.Rows.Insert(0, 1);
                mfilterrow = DataGridView.Rows[0];
            }
            foreach (DataGridViewCell cell in filterrow.Cells)
            {
                if (cell.Value == null || cell.Value.ToString().Trim() == "")
                    cell.Value = "*";
                // The filter row is read-only, so patterns change only through EditFilter, and
                // OnCellValueChanged ignores it.
                cell.ReadOnly = true;
                cell.Style = cellstyleFilter;
                cell.ToolTipText = "Filter pattern (* any text, ? one character, # one digit): double-click to change";
            }
        }

        /// <summary>
        /// Shows the rows (all rows when null) whose cells match every pattern of the filter row, hides the others.
        /// </summary>
        public void RunFilter(List<DataGridViewRow> rows)
        {
            if (filterrow != null)
            {
                foreach (DataGridViewRow row in rows ?? DataGridView.Rows.Cast<DataGridViewRow>().ToList())
                {
                    // The new row, and listed rows no longer in the grid, keep their visibility.
                    if (row == filterrow || row.IsNewRow || row.DataGridView != DataGridView)
                        continue;
                    bool show = true;
                    foreach (DataGridViewCell f in filterrow.Cells)
                    {
                        string pattern = (f.Value ?? "").ToString().Trim();
                        // A row is shown only when every column's pattern matches; blank and "*"
                        // match anything, and the first mismatch stops the check.
                        if (pattern != "" && pattern != "*" && !Matches(row.Cells[f.ColumnIndex].Value, pattern))
                        {
                            show = false;
                            break;
                        }
                    }
                    row.Visible = show;
                }
            }
            // The zebra follows the visible rows, so it is redone after any change of visibility.
            ZebraThis();
            Filtered?.Invoke(this, EventArgs.Empty);
        }

        private static bool Matches(object value, string pattern)
        {
            string text = (value ?? "").ToString();
            try
            {
                // Text comparison ignores case; * ? # and [ ] lists are patterns, so "A*" matches
                // "apple". A null value is matched as empty text.
                return LikeOperator.LikeString(text, pattern, CompareMethod.Text);
            }
            catch (ArgumentException)
            {
                // An invalid pattern such as an unclosed "[" throws, and the pattern is then
                // compared as plain text.
                return string.Equals(text, pattern, StringComparison.OrdinalIgnoreCase); // not a valid pattern: plain text
            }
        }

        /// <summary>
        /// Counts the shown and hidden data rows; returns e.g. "12 of 15 rows shown".
        /// </summary>
        public string FilterStatus(ref int visible, ref int hidden)
        {
            visible = 0;
            hidden = 0;
            foreach (DataGridViewRow row in DataGridView.Rows)
            {
                if (row == filterrow || row.IsNewRow)
                    continue;
                if (row.Visible)
                    visible++;
                else
                    hidden++;
            }
            return visible + " of " + (visible + hidden) + " rows shown";
        }

        /// <summary>
        /// Asks the filter pattern of a column in a small dialog (Form "frmFilter": TextBox "txtPattern",
        /// Buttons "cmdOK" and "cmdCancel"); on OK puts it in the filter row and filters all rows.
        /// </summary>
        public bool EditFilter(int columnIndex)
        {
            if (filterrow == null || columnIndex < 0)
                return false;
            DataGridViewCell cell = filterrow.Cells[columnIndex];
            // Only the first line of a multi-line header goes in the title.
            string header = DataGridView.Columns[columnIndex].HeaderText.Split('\r', '\n')[0];
            using (Form f = new Form())
            {
                f.Name = "frmFilter";
                f.Text = "Filter: " + header;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(320, 96);
                Label l = new Label { Text = "Pattern (* any text, ? one character, # one digit):", Bounds = new Rectangle(10, 8, 300, 18) };
                TextBox t = new TextBox { Name = "txtPattern", Text = (cell.Value ?? "*").ToString(), Bounds = new Rectangle(10, 28, 300, 22) };
                Button ok = new Button { Name = "cmdOK", Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(154, 62, 75, 25) };
                Button cancel = new Button { Name = "cmdCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(235, 62, 75, 25) };
                f.Controls.AddRange(new Control[] { l, t, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Cancel or closing leaves the pattern as it was and does not filter.
                if (f.ShowDialog(DataGridView.FindForm()) != DialogResult.OK)
                    return false;
                // A blank pattern becomes "*", which matches everything.
                cell.Value = t.Text.Trim() == "" ? "*" : t.Text.Trim();
            }
            RunFilter(null);
            return true;
        }

        private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Negative indices are header cells.
            if (filterrow != null && e.RowIndex >= 0 && e.RowIndex == filterrow.Index && e.ColumnIndex >= 0)
                EditFilter(e.ColumnIndex);
        }



        /// <summary>
        /// Makes cmenu, the grid's context menu: "Copy" (mnuItemCopy), "Paste" (mnuItemPaste), "Filter..." (mnuItemFilter)
        /// and, when showHideColumns, "Show/Hide Columns" (mnuItemShowHideColumns, filled each time the menu opens).
        /// </summary>
        public void AddContextMenu(bool showHideColumns)
        {
            cmenu = new ContextMenuStrip();
            cmenu.Name = "cmenu";
            AddMenuItem("mnuItemCopy", "Copy", CopySelectedCells);
            AddMenuItem("mnuItemPaste", "Paste", PasteToSelectedCells);
            AddMenuItem("mnuItemFilter", "Filter...", (s, e) =>
            {
                if (DataGridView.CurrentCell != null)
                    EditFilter(DataGridView.CurrentCell.ColumnIndex);
            });
            if (showHideColumns)
            {
                ToolStripMenuItem t = AddMenuItem("mnuItemShowHideColumns", "Show/Hide Columns", null);
                // The list is refilled at each opening, so it shows the current columns, names and
                // visibility.
                cmenu.Opening += (s, e) => FillShowHideColumns(t);
            }
            DataGridView.ContextMenuStrip = cmenu;
        }

        private ToolStripMenuItem AddMenuItem(string name, string text, EventHandler click)
        {
            ToolStripMenuItem t = new ToolStripMenuItem(text);
            t.Name = name;
            if (click != null)
                t.Click += click;
            cmenu.Items.Add(t);
            return t;
        }

        private void FillShowHideColumns(ToolStripMenuItem parent)
        {
            Dictionary<DataGridViewColumn, string> names = new Dictionary<DataGridViewColumn, string>();
            foreach (DataGridViewColumn col in DataGridView.Columns)
                names[col] = col.HeaderText;
            ValidateShowHideColumns?.Invoke(names);
            parent.DropDownItems.Clear();
            // Display order, so the list matches the columns on screen; handlers may have removed
            // or renamed entries.
            foreach (KeyValuePair<DataGridViewColumn, string> kv in names.OrderBy(k => k.Key.DisplayIndex))
            {
                DataGridViewColumn col = kv.Key;
                ToolStripMenuItem t = new ToolStripMenuItem(kv.Value);
                t.Name = col.Name;
                t.Checked = col.Visible;
                // Each item toggles its own column; a foreach variable is fresh in each iteration.
                t.Click += (s, e) =>
                {
                    col.Visible = !col.Visible;
                    t.Checked = col.Visible;
                };
                parent.DropDownItems.Add(t);
            }
        }

        private void CopySelectedCells(object sender, EventArgs e)
        {
            // Cell references are kept, not values: the paste takes the values the cells hold at
            // paste time.
            copiedcells = DataGridView.SelectedCells.Cast<DataGridViewCell>().ToList();
        }

        /// <summary>
        /// Pastes the copied cells onto the selected cells, as one undo step: one copied cell fills every selected cell;
        /// a block of cells is laid out from the top-left selected cell over the visible rows and columns. Read-only cells are skipped.
        /// </summary>
        private void PasteToSelectedCells(object sender, EventArgs e)
        {
            // Copied cells whose row has left this grid are left out.
            List<DataGridViewCell> sources = copiedcells.Where(c => c.DataGridView == DataGridView && c.RowIndex >= 0).ToList();
            List<DataGridViewCell> selected = DataGridView.SelectedCells.Cast<DataGridViewCell>().ToList();
            if (sources.Count == 0 || selected.Count == 0)
                return;
            var pairs = new List<(DataGridViewCell source, DataGridViewCell target)>();
            if (sources.Count == 1)
            {
                foreach (DataGridViewCell target in selected)
                    pairs.Add((sources[0], target));
            }
            else
            {
                // The block's shape comes from the distinct source rows and columns, so gaps close
                // up. Cells in rows 3 and 7 and columns B and D paste into two consecutive visible
                // rows and columns.
                List<int> srows = sources.Select(c => c.RowIndex).Distinct().OrderBy(i => i).ToList();
                List<DataGridViewColumn> scols = sources.Select(c => c.OwningColumn).Distinct().OrderBy(c => c.DisplayIndex).ToList();
                int firstrow = selected.Min(c => c.RowIndex);
                int firstcol = selected.Min(c => c.OwningColumn.DisplayIndex);
                List<DataGridViewRow> trows = DataGridView.Rows.Cast<DataGridViewRow>()
                    .Where(r => r.Index >= firstrow && r.Visible && r != filterrow).Take(srows.Count).ToList();
                List<DataGridViewColumn> tcols = DataGridView.Columns.Cast<DataGridViewColumn>()
                    .Where(c => c.Visible && c.DisplayIndex >= firstcol).OrderBy(c => c.DisplayIndex).Take(scols.Count).ToList();
                foreach (DataGridViewCell source in sources)
                {
                    int i = srows.IndexOf(source.RowIndex);
                    int j = scols.IndexOf(source.OwningColumn);
                    // Source cells that would land past the last visible row or column are
                    // dropped.
                    if (i < trows.Count && j < tcols.Count)
                        pairs.Add((source, trows[i].Cells[tcols[j].Index]));
                }
            }
            // The whole paste is one undo step, also when cell_copy_to_cell changes several cells.
            StartGroupActions();
            foreach (var (source, target) in pairs)
            {
                // Pasting a cell onto itself is no change.
                if (target.ReadOnly || target.OwningRow == filterrow || target == source)
                    continue;
                if (CopyWithCustomMethod)
                    cell_copy_to_cell(source, target);
                else
                    target.Value = source.Value;
            }
            EndGroupActions();
        }

        /// <summary>
        /// The distinct rows of the selected cells in row order; fills cols (when given) with their distinct columns.
        /// </summary>
        public List<DataGridViewRow> SelectedRows(List<DataGridViewColumn> cols)
        {
            List<DataGridViewCell> cells = DataGridView.SelectedCells.Cast<DataGridViewCell>().ToList();
            // Only columns not yet in cols are added, in Index order, not display order.
            if (cols != null)
                cols.AddRange(cells.Select(c => c.OwningColumn).Distinct().Where(c => !cols.Contains(c)).OrderBy(c => c.Index).ToList());
            return cells.Select(c => c.OwningRow).Distinct().OrderBy(r => r.Index).ToList();
        }



        /// <summary>
        /// Starts recording cell value changes (the list starts empty).
        /// </summary>
        public void StartUndoList()
        {
            // Ending first clears the old lists; the snapshot gives the first change of each cell
            // its old value.
            EndUndoList();
            foreach (DataGridViewRow row in DataGridView.Rows)
            {
                if (row != filterrow)
                {
                    foreach (DataGridViewCell cell in row.Cells)
                        knownvalues[cell] = cell.Value;
                }
            }
            recording = true;
        }

        /// <summary>
        /// Stops recording and clears the list.
        /// </summary>
        public void EndUndoList()
        {
            recording = false;
            undos.Clear();
            redos.Clear();
            knownvalues.Clear();
            // An open group is dropped, and a later EndGroupActions finds groupdepth 0.
            group = null;
            groupdepth = 0;
        }

        /// <summary>
        /// The changes until the matching EndGroupActions make one undo step.
        /// </summary>
        public void StartGroupActions()
        {
            // Groups nest: only the outermost Start opens the group. For Start, Start, change,
            // End, End, the step is added at the second End.
            if (groupdepth++ == 0)
                group = new List<Change>();
        }

        public void EndGroupActions()
        {
            // An End with no open group, for example after EndUndoList, is ignored.
            if (groupdepth == 0 || --groupdepth > 0)
                return;
            // An empty group adds no step, so the redo list is kept.
            if (group.Count > 0)
                AddStep(group);
            group = null;
        }

        /// <summary>
        /// Adds the cells changed since StartUndoList (also those whose change was undone) to cells.
        /// </summary>
        public void UndoRedo_QueryModifiedCellsOnly(ref List<DataGridViewCell> cells)
        {
            if (cells == null)
                cells = new List<DataGridViewCell>();
            HashSet<DataGridViewCell> seen = new HashSet<DataGridViewCell>(cells);
            foreach (List<Change> step in undos.Concat(redos))
            {
                foreach (Change c in step)
                {
                    if (seen.Add(c.cell))
                        cells.Add(c.cell);
                }
            }
        }

        private void AddStep(List<Change> step)
        {
            undos.Add(step);
            // Any new change clears redo: redo is only valid right after undo.
            redos.Clear();
        }

        private void OnBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // a cell of a row added while recording: its value before the first edit
            DataGridViewCell cell = DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (recording && !knownvalues.ContainsKey(cell))
                knownvalues[cell] = cell.Value;
        }

        private void OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Values set by Replay must not become new steps, and header cells have negative
            // indices.
            if (!recording || replaying || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            DataGridViewCell cell = DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (cell.OwningRow == filterrow)
                return;
            object newvalue = cell.Value;
            bool known = knownvalues.TryGetValue(cell, out object oldvalue);
            // The last seen value is kept even when no change is recorded, so the next change gets
            // the right old value.
            knownvalues[cell] = newvalue;
            // the first value of a cell of a row added while recording is not a change
            if (!known || Equals(oldvalue, newvalue))
                return;
            Change c = new Change { cell = cell, oldvalue = oldvalue, newvalue = newvalue };
            if (group != null)
                group.Add(c);
            else
                AddStep(new List<Change> { c });
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Z)
                Replay(undos, redos, true);
            else if (e.Control && e.KeyCode == Keys.Y)
                Replay(redos, undos, false);
            else
                return;
            // SuppressKeyPress keeps the key from also reaching the grid as a typed character.
            e.SuppressKeyPress = true;
        }

        // Undoes (or redoes) the last step of from and moves it to to; replayed values are not recorded.
        private void Replay(List<List<Change>> from, List<List<Change>> to, bool undo)
        {
            if (from.Count == 0)
                return;
            List<Change> step = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            // The flag is cleared in finally, so a throwing value setter does not stop all later
            // recording.
            replaying = true;
            try
            {
                // Undo goes through the step backwards so that a cell changed twice in one step
                // ends on its first old value: for A 1→2 then 2→3, undo sets 2 and then 1, where
                // forward order would leave 2.
                foreach (Change c in undo ? Enumerable.Reverse(step) : step)
                {
                    // Cells whose row has left the grid are skipped, but the step still moves to
                    // the other list.
                    if (c.cell.DataGridView == DataGridView && c.cell.RowIndex >= 0)
                    {
                        c.cell.Value = undo ? c.oldvalue : c.newvalue;
                        // OnCellValueChanged skips replayed values, so the known value is updated
                        // here; the next edit then records the replayed value as its old value.
                        knownvalues[c.cell] = c.cell.Value;
                    }
                }
            }
            finally
            {
                replaying = false;
            }
            to.Add(step);
        }

    }
}
