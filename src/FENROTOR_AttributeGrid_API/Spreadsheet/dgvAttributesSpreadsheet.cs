/*
 * Shows block attribute values from one or more drawings as an editable grid. Load asks DwgData to
 * scan each drawing, MergeColumns adds one column per attribute tag, and AddBrefRow writes one row
 * per block reference. Each row is tied to its drawing through that drawing's mRows list, and each
 * value cell to its AttData through the cell Tag. Edits stay in the grid until IsModified or Apply
 * passes the grid to DwgData.LoadFromSpreadSheet, and Apply then writes every loaded drawing.
 * Column widths and user-hidden columns live in the shared columnWidths string, which is saved
 * before columns are dropped and reapplied after they are rebuilt, while ImportData fills the same
 * structures from tabular rows matched by handle and block name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Text;

using Toolbox;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

using AttributeEditing;
using System.Diagnostics;

namespace BrimeBex
{
    /// <summary>
    /// Row 0 of the grid is the filter row, and every data scan skips it. The first three columns
    /// are made by the constructor, and a fourth column is treated as fixed as well: AddBrefRow
    /// only fills "*Block Name" among the first four, ColumnsWithNoValues never reports them, and
    /// Load freezes column 3.
    /// </summary>
    public class dgvAttributesSpreadsheet : Toolbox.datagridSpreadsheet
    {
        /// <summary>
        /// Shared by every instance. It holds entries of the form "NAME = width;", where a negative
        /// width marks a column the user hid. Entries for columns not currently in the grid are
        /// carried along, so their widths survive removing and reloading drawings.
        /// </summary>
        public static string columnWidths = "";
        /// <summary>
        /// Read by UpdateEditOptions, which copies it into each position or dynamic property
        /// AttData that has an Imperial setting before redrawing that cell.
        /// </summary>
        public static bool Imperial = false;
        /// <summary>
        /// Set only by Activate. While it is false the constructor returns before any grid setup.
        /// </summary>
        internal static bool isActivated = false;
        public bool mATTSYNC = false;
        public bool searchMLeader = false;

        /// <summary>
        /// Placed before the source handle in the handle cell of a cloned row. This keeps FindRow
        /// from matching the clone, and it lets UnhighlightCloneRows recognise clones whose data no
        /// longer has a source.
        /// </summary>
        public static string prefix_for_clonedBrefData = "copy:";
        /// <summary>
        /// Format pattern read by ValueToString and PrecisionToImperialPrecision. It must parse as
        /// a double; a pattern containing "E" is reset to "0" the first time ValueToString runs.
        /// </summary>
        public static string Precision = "0.000";

        public ProgressBar progBar;
        public Button cmdCancel;
        public Label lbFilterStatus;

        /// <summary>
        /// Built in the constructor as a red-text copy of the white zebra style.
        /// cellIsFieldedOrFormat compares a cell's style with this instance by reference to tell
        /// whether the cell was marked as holding fields or format codes.
        /// </summary>
        public DataGridViewCellStyle style_cellhasformatorfield;
        /// <summary>
        /// Default style of position and dynamic property columns, set by MergeColumns: a light
        /// blue background with black text, copied from the white zebra style.
        /// </summary>
        public DataGridViewCellStyle style_dynamicProperty;

        /// <summary>
        /// Sets isActivated, and activates the Toolbox library with the same string, only when pass
        /// equals the fixed string in the comparison. Any other value leaves the flag as it was, so
        /// an earlier activation stays in effect.
        /// </summary>
        public static void Activate(string pass)
        {
            if (pass == "ACTIVATION-KEY-PLACEHOLDER") { isActivated = true; Toolbox.Commons2.Activate(pass); }
        }

        private static string GetMessageBoxTitle()
        {
            return AcadAttributeCommons.MessageBoxTitle;
        }

        /// <summary>
        /// AddBrefRow and BrefCount choose between the synced and unsynced attribute lists by this
        /// flag, so changing it reloads every drawing from DwgData.GetDwgPaths without appending,
        /// rebuilding columns and rows. Assigning the value it already has does nothing.
        /// </summary>
        public bool ATTSYNC { get { return mATTSYNC; } set { if (mATTSYNC != value) { mATTSYNC = value; Load(wildcards, DwgData.GetDwgPaths(), false, false, true, false, false); } } }

        /// <summary>
        /// Targets of the Log and LogSumOnDrawing events, invoked directly by ForwardLog, Load,
        /// Apply and the import code.
        /// </summary>
        private Logging logHandler;
        private LogSumOnDwg logSumHandler;
        /// <summary>
        /// Passed by ApplySavedColumnWidths to UpdateEditOptions to decide whether position (~*)
        /// and dynamic property (~#) columns are shown after a fresh load.
        /// </summary>
        public static bool EditPositions = false;
        public static bool EditDynProps = false;

        public delegate void Logging(string logtext, bool critical = true);
        public delegate void LogSumOnDwg(string dwgpath, string msg);

        /// <summary>
        /// Custom accessors keep subscribers in the private delegates so that methods of this class
        /// can invoke them directly. The constructor subscribes no-op handlers, so after activated
        /// construction these delegates are not null.
        /// </summary>
        public event Logging Log { add { this.logHandler = (Logging)Delegate.Combine(this.logHandler, value); } remove { this.logHandler = (Logging)Delegate.Remove(this.logHandler, value); } }
        public event LogSumOnDwg LogSumOnDrawing { add { this.logSumHandler = (LogSumOnDwg)Delegate.Combine(this.logSumHandler, value); } remove { this.logSumHandler = (LogSumOnDwg)Delegate.Remove(this.logSumHandler, value); } }

        /// <summary>
        /// Cancel flag; polling it pumps window messages now and then.
        /// </summary>
        public static bool Canceled
        {
            // Every 21st read resets the counter and calls Application.DoEvents, so a loop that
            // polls this property lets pending clicks, such as the Cancel button's, be handled.
            // The flag and the counter are static and shared by all instances.
            get
            {
                cancelPollCount++;
                if (cancelPollCount > 20)
                {
                    cancelPollCount = 0;
                    Application.DoEvents();
                }
                return canceled;
            }
            set
            {
                canceled = value;
            }
        }

        private string wildcards = "";

        /// <summary>
        /// Empty handler subscribed in the constructor so that logHandler has a target and direct
        /// invocations do not meet a null delegate.
        /// </summary>
        private void IgnoreLog(string logtext, bool critical)
        {
        }

        private void IgnoreLogSum(string dwgpath, string msg)
        {
        }

        /// <summary>
        /// Forwards a log line to the spreadsheet's log.
        /// </summary>
        /// <param name="logtext"></param>
        /// <param name="critical"></param>
        private void ForwardLog(string logtext, bool critical)
        {
            // Subscribed to the static DwgData.Log event, so log lines raised while drawings are
            // scanned or written reach this instance's subscribers.
            this.logHandler.Invoke(logtext, critical);
        }

        /// <summary>
        /// Forwards a drawing summary to the spreadsheet's summary log.
        /// </summary>
        /// <param name="dwgpath"></param>
        /// <param name="msg"></param>
        private void ForwardLogSum(string dwgpath, string msg)
        {
            this.logSumHandler.Invoke(dwgpath, msg);
        }

        ~dgvAttributesSpreadsheet()
        {
        }

        /// <summary>
        /// Removes this instance from the static DwgData events, which would otherwise keep a
        /// reference to it and keep forwarding to it. It also stores the current widths in the
        /// shared string before the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            DwgData.Log -= this.ForwardLog;
            DwgData.LogSumOnDrawing -= this.ForwardLogSum;
            SaveColumnWidths();
            base.Dispose();
        }

        /// <summary>
        /// Sets up the grid only after Activate has succeeded; otherwise it returns with no
        /// columns, handlers or context menu in place.
        /// </summary>
        public dgvAttributesSpreadsheet(DataGridView dgv, ProgressBar prog, Button cancel = null) : base(dgv)
        {
            if (!isActivated) { return; }

            wildcards = "";

            //Set own Copy method
            CopyWithCustomMethod = true;

            // Register logging
            Log += IgnoreLog;
            LogSumOnDrawing += IgnoreLogSum;

            // DwgData logging is routed through this instance from here on; Dispose removes these
            // two subscriptions.
            DwgData.Log += this.ForwardLog;
            DwgData.LogSumOnDrawing += this.ForwardLogSum;

            // Because cell text wraps, OnColumnWidthChanged recomputes row heights whenever a
            // column width changes.
            DataGridView.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            ZebraThis();

            Filtered += OnFiltered;

            // Both styles are copies, so setting their colours leaves the zebra style itself
            // unchanged.
            style_cellhasformatorfield = cellstyleZebraWhite.Clone();
            style_cellhasformatorfield.ForeColor = Color.Red;

            style_dynamicProperty = cellstyleZebraWhite.Clone();
            style_dynamicProperty.BackColor = Color.AliceBlue;
            style_dynamicProperty.ForeColor = Color.Black;

            EnableRowNumbers();

            //assign the built-in progress bar
            progBar = prog;
            this.cmdCancel = cancel;
            if (this.cmdCancel != null)
                this.cmdCancel.Click += this.OnCancelClick;

            // The three key columns are created and added before their properties are set. Their
            // names start with "*", so ApplySavedColumnWidths always shows them and
            // HideSelectedColumns refuses to hide them; FilterNAColumns hides the handle column
            // again when it runs.
            colHandle = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colDrawingName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colLayoutName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            DataGridView.AllowUserToAddRows = false;
            DataGridView.AllowUserToDeleteRows = false;
            DataGridView.ColumnWidthChanged += OnColumnWidthChanged;
            DataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            DataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { this.colHandle, this.colDrawingName, this.colLayoutName });
            DataGridView.RowHeadersVisible = true;
            DataGridView.RowHeadersWidth = 20;
            DataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            DataGridView.CellBeginEdit += OnCellBeginEdit;
            DataGridView.CellEndEdit += OnCellEndEdit;

            ValidateShowHideColumns += OnValidateShowHideColumns;

            // 
            // Column _Handle
            // 
            colHandle.Name = "*Handle Text";
            colHandle.ReadOnly = true;
            colHandle.Visible = false;
            colHandle.HeaderText = "Handle";
            // 
            // Column DrawingName
            // 
            colDrawingName.Name = "*Drawing Name";
            colDrawingName.ReadOnly = true;
            colDrawingName.HeaderText = "Drawing";
            // 
            // Column LayoutName
            // 
            colLayoutName.Name = "*Layout Name";
            colLayoutName.ReadOnly = true;
            colLayoutName.HeaderText = "(Layout) / Owner Block Name";
            //
            ApplySavedColumnWidths(false);
            AddContextMenu(true);
            // 
            // cmenu add item Hide Columns
            cmenu.Enabled = false;
            ToolStripMenuItem t = new System.Windows.Forms.ToolStripMenuItem();
            t.Name = "mnuItemHideColumns";
            t.Size = new System.Drawing.Size(132, 22);
            t.Text = "Hide selected Columns";
            cmenu.Items.Add(t);
            t.Click += HideSelectedColumns;
            // 
            // cmenu add item Hide Rows
            // 
            t = new System.Windows.Forms.ToolStripMenuItem();
            t.Name = "mnuItemHideRows";
            t.Size = new System.Drawing.Size(132, 22);
            t.Text = "Hide selected Rows";
            cmenu.Items.Add(t);
            t.Click += HideSelectedRows;
            //
            ToolStripSeparator s = new System.Windows.Forms.ToolStripSeparator();
            cmenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { s });
            // 
            // cmenu add item Restore Original Values
            // 
            t = new System.Windows.Forms.ToolStripMenuItem();
            t.Name = "mnuItemRestore";
            t.Size = new System.Drawing.Size(132, 22);
            t.Text = "Reset selected cells to original values";
            cmenu.Items.Add(t);
            t.Click += RestoreOriginalValuesInSelection;
        }

        /// <summary>
        /// After each filter run, columns whose visible data rows hold only #N/A are hidden, widths
        /// are stored, and the status label and menu state are refreshed.
        /// </summary>
        private void OnFiltered(object sender, EventArgs e)
        {
            // Adjust visible column to hide unuse fields
            FilterNAColumns();
            SaveColumnWidths();
            UpdateFilterStatus();
        }

        /// <summary>
        /// Allow columns name to be changed
        /// </summary>
        /// <param name="namechanges"></param>
        private void OnValidateShowHideColumns(Dictionary<DataGridViewColumn, string> namechanges)
        {
            // Removes from the rename dictionary the key columns, "*Block Name" and every column
            // whose visible rows hold only #N/A, so those keep their names. Each remaining name is
            // then cut at the first line break, so "TAG1" + newline + "Prompt: Name" becomes
            // "TAG1". A name that starts with a line break (k = 0) is left as is.
            List<DataGridViewColumn> ignores = new List<DataGridViewColumn>();

            List<DataGridViewColumn> NoNeedCols = ColumnsWithNoValues(true);

            foreach (DataGridViewColumn col in namechanges.Keys)
            {
                if (col == colHandle || col == colDrawingName || col == colLayoutName || col.Name == "*Block Name")
                    ignores.Add(col);
            }
            foreach (DataGridViewColumn col in ignores)
                namechanges.Remove(col);

            foreach (DataGridViewColumn col in NoNeedCols)
                namechanges.Remove(col);

            //truncate columns name to close to the original name must be like: tagstring \nprompt
            for (int i = 0; i < namechanges.Count; i++)
            {
                DataGridViewColumn col = namechanges.Keys.ElementAt(i);
                string value = namechanges[col];
                int k = value.IndexOf(Environment.NewLine);
                if (k > 0)
                {
                    value = value.Substring(0, k);
                    namechanges[col] = value;
                }
            }
        }

        /// <summary>
        /// Hide columns with no values
        /// </summary>
        public void FilterNAColumns()
        {
            // naHiddenColumns is rebuilt on every call and records only the columns hidden here.
            // CurrentColWidths uses it to store them with a positive width, so they are not
            // treated as hidden by the user. The method only hides columns and never shows them
            // again, and when no column qualifies it returns before re-hiding the handle column.
            List<DataGridViewColumn> colNAs = ColumnsWithNoValues(true);
            naHiddenColumns = new List<DataGridViewColumn>();

            if (colNAs == null || colNAs.Count == 0)
            {
                return;
            }

            foreach (DataGridViewColumn col in DataGridView.Columns)
            {
                if (col == colHandle)
                    col.Visible = false;
                else if (col.Visible)
                {
                    col.Visible = !(colNAs.Contains(col));
                    if (!col.Visible)
                        naHiddenColumns.Add(col);
                }
            }
        }

        /// <summary>
        /// Return list of all columns that contain only NA values
        /// </summary>
        private List<DataGridViewColumn> ColumnsWithNoValues(bool allNoNeedColumn = false)
        {
            // The counter starts at 1, so the first four columns are never reported. A null value
            // counts like "#N/A". With allNoNeedColumn false every data row is checked, so a
            // column is reported only when no row has a real value, which is what
            // RemoveEmptyColumns relies on before deleting it. With true, hidden rows are ignored,
            // so a column whose only values sit in filtered-out rows is reported too.
            List<DataGridViewColumn> result = new List<DataGridViewColumn>();
            int i = 0;
            foreach (DataGridViewColumn col in DataGridView.Columns)
            {
                i++;
                if (i > 4)
                {
                    DataGridViewCell cel = null;
                    bool hasnonNAcell = false;
                    foreach (DataGridViewRow row in DataGridView.Rows)
                    {
                        if (row.Index > 0 && (!allNoNeedColumn | row.Visible))
                        {
                            cel = row.Cells[col.Index];
                            if (cel.Value != null && cel.Value.ToString() != "#N/A")
                            {
                                hasnonNAcell = true;
                                break;
                            }
                        }
                    }
                    if (!hasnonNAcell)
                        result.Add(col);
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the shared flag that Load, LoadRows and Apply check between drawings, so the
        /// drawing in progress finishes before the loop stops.
        /// </summary>
        private void OnCancelClick(object sender, EventArgs e)
        {
            canceled = true;
        }

        /// <summary>
        /// Remove Drawing from Spreadsheet
        /// </summary>
        /// <returns></returns>
        public int Remove(List<string> dwgpaths, bool keepDwgData = false)
        {
            // Removes each path's rows and, unless keepDwgData is true, its DwgData entry. The
            // returned index is the one from the last path in the list, or -1 if that drawing was
            // not loaded or had no rows. When no drawing remains the grid is cleared completely;
            // otherwise columns left without a value in any row are deleted.
            int result = 0;
            foreach (var dwgpath in dwgpaths)
                result = RemoveDrawingRows(dwgpath, keepDwgData);

            ZebraThis();
            if (DwgData.DwgDataCollection.Count == 0)
            {
                DataGridView.Rows.Clear();
                importedChanges = false;
            }
            if (DwgData.DwgDataCollection.Count == 0)
                Clear(false);
            else
                RemoveEmptyColumns();
            FilterNAColumns();
            UpdateFilterStatus();
            return result;
        }

        /// <summary>
        /// Returns the grid index of the drawing's first row, or -1 when the drawing is not loaded
        /// or has no row. Grid rows are scanned in display order, so the lowest index wins, and
        /// Load uses it to put reloaded rows back in the same place. Errors during removal are
        /// swallowed, and the DwgData entry is still dropped unless keepDwgData is true.
        /// </summary>
        private int RemoveDrawingRows(string dwgpath, bool keepDwgData = false)
        {
            int result = -1;

            if (!DwgData.DwgDataCollection.ContainsKey(dwgpath) == true)
                return -1;

            var value = DwgData.DwgDataCollection[dwgpath];

            try
            {
                //first row delete
                foreach (DataGridViewRow row in DataGridView.Rows)
                {
                    if (value.mRows.Contains(row) && result == -1)
                    {
                        result = row.Index;
                        break;
                    }
                }

                foreach (DataGridViewRow row in value.mRows)
                    DataGridView.Rows.Remove(row);
                // Emptied so the drawing data no longer lists rows that have left the grid.
                value.mRows.Clear();

            }
            catch
            {
            }

            if (keepDwgData == false)
                DwgData.Remove(dwgpath);

            return result;
        }

        /// <summary>
        /// Clear many objects
        /// </summary>
        public void Clear(bool keepDwgData = false)
        {
            // Widths are saved first, so the attribute columns dropped below keep their widths in
            // columnWidths for the next load. Clearing all rows also removes the filter row, so
            // Load creates a new one. The column loop keeps only the handle, drawing and layout
            // columns made by the constructor.
            SaveColumnWidths();
            EndUndoList();
            DataGridView.Rows.Clear();
            //trim extra colummns
            while (DataGridView.ColumnCount > 3)
                DataGridView.Columns.RemoveAt(3);

            if (!keepDwgData)
                DwgData.Clear();
            UpdateFilterStatus();
            importedChanges = false;
        }

        /// <summary>
        /// Reload the current data grid with original attribute values, clear current session, and reload all Drawings in the project.
        /// </summary>
        /// <param name="quickScan">Whether quick scan is turned on.</param>
        /// <param name="mLeaderSearchOnly">If true, only drawings not yet scanned for MLeaders are re-loaded and scanned. Otherwise the entire list will be re-loaded and scanned.</param>
        public void Reload(bool quickScan = false, bool mLeaderSearchOnly = false, bool mLeaderAll = false)
        {
            // Reload does nothing until Load has stored a search string in wildcards.
            EndUndoList();

            if (wildcards == "")
            { return; }

            List<string> drawingsToLoad = new List<string>();

            // In MLeader mode, only drawings not yet searched for MLeaders are removed and loaded
            // again with MLeader search on. Drawings lacking the all-MLeader scan are included too
            // when mLeaderAll is requested. Other drawings keep their rows and data.
            if (mLeaderSearchOnly)
            {
                foreach (var dwgdat in DwgData.DwgDataCollection.Values)
                    if (!dwgdat.searchMleader || (mLeaderAll && !dwgdat.mleaderAll))
                        drawingsToLoad.Add(dwgdat.dwgPath);

                if (drawingsToLoad.Count > 0)
                {
                    Remove(drawingsToLoad);
                    EndUndoList();
                    Load(wildcards, drawingsToLoad, false, false, quickScan, true, mLeaderAll);
                }
            }
            else
            {
                // Otherwise every loaded path is collected before the collection is emptied. The
                // grid is then cleared, and all of those drawings are loaded again with append
                // false.
                foreach (var dwgpath in DwgData.DwgDataCollection.Keys)
                    drawingsToLoad.Add(dwgpath);
                DwgData.DwgDataCollection.Clear();

                Clear(false);
                Load(wildcards, drawingsToLoad, false, false, quickScan);
            }

            StartUndoList();
        }

        public List<string> AllMatchedBdefNames()
        {
            return DwgData.AllMatchedBdefNames();
        }

        private static bool canceled;
        private static int cancelPollCount;
        private DataGridViewTextBoxColumn colHandle;
        private DataGridViewTextBoxColumn colDrawingName;
        private DataGridViewTextBoxColumn colLayoutName;
        private List<DataGridViewColumn> naHiddenColumns;
        private bool importedChanges;

        /// <summary>
        /// Load and display attributes from a group of Drawings to the Grid
        /// </summary>
        /// <param name="wcard"></param>
        /// <param name="listDwgs"></param>
        /// <param name="append">True if new Drawing will be load on top of the existing Drawing. False to delete all data then reload.</param>
        /// <param name="noloadtoSpreadsheet">If true, it shouldn't update the spreadsheet with data extracted from Drawings. False update the spreadsheet</param>
        /// <param name="quickScan"></param>
        /// <param name="mLeaderSearch"></param>
        /// <remarks></remarks>
        public void Load(string wcard, List<string> listDwgs, bool append = true, bool noloadtoSpreadsheet = false, bool quickScan = true, bool mLeaderSearch = false, bool mLeaderAll = false, bool reload = false)
        {
            // The grid is handed to DwgData.LoadFromSpreadSheet before any rows are cleared or
            // removed below.
            EndUndoList();
            DwgData.LoadFromSpreadSheet(this, false);

            if (!append)
                Clear(true);

            // With nothing loaded there is nothing to append to. append false later makes
            // ApplySavedColumnWidths apply the edit-option visibility again.
            if (DwgData.DwgDataCollection.Count == 0) { append = false; }

            // Save the current search String
            wildcards = wcard;
            wcard = wcard.ToUpper();

            if (wcard == "") { return; }

            if (progBar != null)
            {
                progBar.Show();
                // Three steps per drawing are allotted, but the scan loop below takes two.
                // LoadRows later sets the maximum to one step per drawing.
                progBar.Maximum = listDwgs.Count * 3;
                progBar.Value = 0;
            }

            if (cmdCancel != null)
            {
                cmdCancel.Show();
            }


            string[] bdefnames = wcard.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);


            //Clean The drawing data first
            List<int> rowstoplace = new List<int>();
            int firstrow;
            // For each drawing already shown, its rows are removed now and the index of its first
            // row is kept, or -1 to append at the end. The list is in the same order as listDwgs,
            // so LoadRows can pair them by position. The DwgData entry is kept unless reload is
            // true.
            foreach (var dwgpath in listDwgs)
            {
                firstrow = -1;
                if (DwgData.Contains(dwgpath))
                {
                    firstrow = RemoveDrawingRows(dwgpath, !reload);
                }
                rowstoplace.Add(firstrow);
            }

            // Load Attribute from Database
            canceled = false;
            MessageBoxX.Lock(false);
            MessageBoxX.Title = AcadAttributeCommons.MessageBoxTitle;

            firstrow = -1;
            foreach (var dwgpath in listDwgs)
            {
                firstrow += 1;

                if (canceled == true)
                    break;

                DwgData dwgdata = null;
                int brefcount = 0;

                try
                {
                    ForwardLog("", false);
                    ForwardLog("Open Drawing:", false);
                    ForwardLog(dwgpath, false);
                    ForwardLog("", false);

                    StepProgress();

                    // The upper-cased search names, quick-scan setting and MLeader options decide
                    // which blocks DwgData records for this drawing.
                    dwgdata = DwgData.LoadDrawing(dwgpath, bdefnames, quickScan, mLeaderSearch, mLeaderAll);

                    // An open failure is summarised as "Not found" when the file does not exist
                    // and as "Can not open" otherwise. In both cases the loop continues with the
                    // next drawing.
                    if (dwgdata.errorOpen == true)
                    {
                        string msg = "Can not open Drawing: " + dwgpath + Environment.NewLine + "Error: " + dwgdata.errorOpenMsg;
                        if (File.Exists(dwgpath))
                        {
                            msg += Environment.NewLine + "Try recover, audit the Drawing, or restart AutoCAD.";
                            logSumHandler(dwgpath, "Can not open");
                        }
                        else
                        {
                            msg += Environment.NewLine + "Path not found";
                            logSumHandler(dwgpath, "Not found");
                        }
                        ForwardLog(msg, true);
                        MessageBoxX.Show(msg, false);
                    }
                    else
                    {
                        // The count uses the attribute list chosen by ATTSYNC. For example, 3
                        // gives "3 instances w. attributes found", 1 the singular text, and 0 "No
                        // block w. attributes found".
                        brefcount = dwgdata.BrefCount(ATTSYNC);
                        if (brefcount > 1)
                        {
                            logSumHandler(dwgpath, brefcount + " instances w. attributes found");
                        }
                        else if (brefcount == 1)
                        {
                            logSumHandler(dwgpath, brefcount + " instance w. attributes found");
                        }
                        else
                        {
                            logSumHandler(dwgpath, "No block w. attributes found");
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Error when working with Drawing: " + dwgpath + Environment.NewLine + "Error: " + ex.Message;
                    ForwardLog(msg, true);
                    MessageBoxX.Show(msg, false);
                }
                finally
                {
                    StepProgress();
                }
            }
            MessageBoxX.Release("Errors occured: ");

            //Put data in the spreadsheet
            if (!noloadtoSpreadsheet)
            {
                // With noloadtoSpreadsheet true, as ImportData uses it, drawings are scanned into
                // DwgData but this block is skipped and the grid is left as it is. Columns are
                // merged before widths are applied, so saved widths can reach new columns, and
                // before rows are added, so every row gets a cell for every tag.
                AddColumnsFromDrawings();

                ApplySavedColumnWidths(append);

                if (canceled == false)
                {
                    List<DataGridViewRow> newRows = null;

                    try
                    {
                        //This function handles data load and nested data
                        newRows = LoadRows(listDwgs, progBar, rowstoplace);
                    }
                    catch (Exception ex)
                    {
                        ForwardLog("Error loading drawings data: " + ex.Message, true);
                    }

                    if (progBar != null)
                    {
                        progBar.Value = progBar.Maximum;
                    }
                    // Stripes are recomputed for the new rows. The filter row is then created only
                    // when it does not exist or has left the grid (index -1), which happens after
                    // the rows are cleared.
                    ZebraThis();

                    // Enable filtering
                    if (filterrow == null || filterrow.Index == -1)
                        SetFilter();

                    // Columns with no value in any row are deleted before the filter runs on the
                    // new rows, and only then are #N/A-only columns hidden.
                    RemoveEmptyColumns();

                    RunFilter(newRows);
                    FilterNAColumns();
                }

                // Freezing column 3 keeps the first four columns in place when scrolling sideways,
                // because DataGridView also freezes every column to the left of a frozen one. This
                // runs even after a cancel.
                DataGridView.Columns[3].Frozen = true;
                StartUndoList();

                cmenu.Enabled = true;
                UpdateFilterStatus();
            }

            if (progBar != null)
                progBar.Hide();

            if (cmdCancel != null)
            {
                cmdCancel.Hide();
            }

            if (canceled == true)
            {
                ForwardLog("--------------", false);
                ForwardLog("*CANCELLED*", false);
            }
        }

        private void UpdateFilterStatus()
        {
            // The counts come back through FilterStatus only when a status label is attached.
            // Without one, vis stays 0 and the context menu is disabled.
            int vis = 0;
            int hid = 0;
            if (lbFilterStatus != null)
            {
                this.lbFilterStatus.Text = FilterStatus(ref vis, ref hid);
            }
            this.cmenu.Enabled = (vis > 0);
        }

        private void OnColumnWidthChanged(Object sender, DataGridViewColumnEventArgs e)
        {
            // Wrapped cells change height when their column width changes, so all rows are
            // resized. Methods that set many widths at once detach this handler first, so rows are
            // not resized once per column.
            DataGridView.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells);
        }

        /// <summary>
        /// Builds the "NAME = width;" string for every column except the handle column, and also
        /// returns the upper-cased names it wrote. SaveColumnWidths uses those names to skip the
        /// stored entries they replace.
        /// </summary>
        public string CurrentColWidths(ref List<string> newcolnames)
        {
            newcolnames = new List<string>();
            string result = "";
            foreach (DataGridViewColumn col in DataGridView.Columns)
            {
                if (col != colHandle)
                {
                    int width = col.Width;
                    // A hidden column that is not in naHiddenColumns was hidden by the user or by
                    // an edit option, and its width is stored as a negative number: TAG1 hidden at
                    // 80 gives "TAG1 = -80;". Columns hidden only for holding #N/A keep a positive
                    // width, so they come back visible.
                    if (!col.Visible && naHiddenColumns != null && !naHiddenColumns.Contains(col))
                    {
                        width = -width;
                    }
                    try
                    {
                        result += col.Name + " = " + width + ";";
                        // Names are upper-cased so the merge compares them without regard to case.
                        newcolnames.Add(col.Name.ToUpper());
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Entries in saveWidths take precedence, and stored entries for other columns are
        /// appended. For example, saveWidths "A = 50;" with a stored "A = 40;B = 60;" becomes "A =
        /// 50;B = 60;", which replaces columnWidths. Null or empty input leaves the stored string
        /// unchanged.
        /// </summary>
        public static void LoadSavedColWidths(string saveWidths)
        {
            if (string.IsNullOrEmpty(saveWidths))
                return;
            string[] saved = BrimeBex.dgvAttributesSpreadsheet.columnWidths.Split(';');

            MergeColumnWidths(ref saveWidths, saved);

            BrimeBex.dgvAttributesSpreadsheet.columnWidths = saveWidths;
        }

        /// <summary>
        /// Appends to widths every saved entry whose column name, compared in upper case, is not
        /// already among colnames. Each appended entry gets its own ";". When colnames is not
        /// given, it is built from the text before each "=" in widths.
        /// </summary>
        private static void MergeColumnWidths(ref string widths, string[] savedWidths, List<string> colnames = null)
        {
            if (colnames == null)
            {
                colnames = new List<string>();
                foreach (string entry in widths.Split(';'))
                {
                    string colname;
                    int eq = entry.IndexOf("=");
                    if (eq > 0)
                        colname = entry.Substring(0, eq).Trim();
                    else
                        colname = entry;
                    if (!string.IsNullOrEmpty(colname))
                    {
                        colname = colname.ToUpper();
                        colnames.Add(colname);
                    }
                }
            }
            if (savedWidths != null)
            {
                foreach (string saved in savedWidths)
                {
                    string savedname;
                    // An entry without "=" is compared as a whole, and the empty piece after the
                    // final ";" is skipped.
                    int eq = saved.IndexOf("=");
                    if (eq > 0)
                        savedname = saved.Substring(0, eq).Trim();
                    else
                        savedname = saved;
                    if (!string.IsNullOrEmpty(savedname))
                    {
                        savedname = savedname.ToUpper();
                        if (!colnames.Contains(savedname))
                        {
                            widths += saved + ";";
                        }
                    }
                }
            }
        }

        private void SaveColumnWidths()
        {
            // Entries for columns not present in the grid are kept, so removing a drawing and its
            // columns does not lose their widths. A null shared string is simply replaced.
            List<string> newcolnames = new List<string>();
            string widths = CurrentColWidths(ref newcolnames);
            if (BrimeBex.dgvAttributesSpreadsheet.columnWidths == null)
            {
                BrimeBex.dgvAttributesSpreadsheet.columnWidths = widths;
                return;
            }
            else
            {
                string[] saved = BrimeBex.dgvAttributesSpreadsheet.columnWidths.Split(';');
                MergeColumnWidths(ref widths, saved, newcolnames);
                BrimeBex.dgvAttributesSpreadsheet.columnWidths = widths;
            }
        }

        private void ApplySavedColumnWidths(bool append = false)
        {
            // The width handler is detached while many widths change, so rows are not resized
            // after each one.
            DataGridView.ColumnWidthChanged -= OnColumnWidthChanged;
            try
            {
                string[] entries = BrimeBex.dgvAttributesSpreadsheet.columnWidths.Split(';');
                // The last piece is skipped because the string ends with ";", which leaves an
                // empty entry after Split.
                for (int i = 0; i < entries.Length - 1; i++)
                {
                    try
                    {
                        int width = 0;
                        string entry = entries[i];
                        int eq = entry.IndexOf("=");
                        if (eq >= 0)
                        {
                            string colname = entry.Substring(0, eq).Trim();
                            // Convert.ToInt16 limits widths to 32767. An entry that does not
                            // parse, or any other error in an entry, ends the loop, so the entries
                            // after it are not applied.
                            width = Convert.ToInt16(entry.Substring(eq + 1).Trim());
                            DataGridViewColumn col = DataGridView.Columns[colname];
                            if (col != null)
                            {
                                // A negative width restores the user's hiding. Names starting with
                                // "*" are shown regardless, and the absolute value becomes the
                                // width.
                                col.Visible = width > 0;
                                if (col.Name.StartsWith("*"))
                                {
                                    col.Visible = true;
                                }
                                col.Width = Math.Abs(width);
                            }
                        }
                        else
                        {
                            // An entry without "=" is taken as the width of the column at the same
                            // position, and zero or negative values are ignored.
                            width = Convert.ToInt16(entries[i]);
                            if (width > 0) DataGridView.Columns[i].Width = width;
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            // On a fresh load, or when the grid holds at most the filter row, position and dynamic
            // property columns get their visibility from the static edit options. When appending
            // to existing rows, the current visibility is kept.
            if (append == false || DataGridView.Rows.Count <= 1)
            {
                UpdateEditOptions(EditPositions, EditDynProps);
            }

            DataGridView.ColumnWidthChanged += OnColumnWidthChanged;
        }

        /// <summary>
        /// Errors from the progress bar, such as a value past Maximum, are ignored. DoEvents keeps
        /// the window responsive and lets a Cancel click run during long loops.
        /// </summary>
        private void StepProgress()
        {
            if (progBar != null)
            {
                try
                {
                    progBar.Value += 1;
                    Application.DoEvents();
                }
                catch
                {
                }
            }
        }

        private void AddColumnsFromDrawings()
        {
            // Tags and prompts come from all loaded drawings for the current ATTSYNC mode. The two
            // lists are index-aligned, so prompt[i] belongs to tag[i].
            DataGridView.ColumnWidthChanged -= OnColumnWidthChanged;

            List<string> tag = null;
            List<string> prompt = null;

            DwgData.GetColumnNames(ref tag, ref prompt, ATTSYNC);

            MergeColumns(tag, prompt);

            DataGridView.ColumnWidthChanged += OnColumnWidthChanged;
        }

        /// <summary>
        /// This is also true for the key columns such as "*Drawing Name". Names of three characters
        /// or fewer are excluded.
        /// </summary>
        public static bool ColIsConst(string colName)
        {
            return (colName.StartsWith("*") && colName.Length > 3);
        }

        /// <summary>
        /// Position columns are named with a "~*" prefix; UpdateEditOptions shows them according to
        /// PositionVisible.
        /// </summary>
        public static bool ColIsPosition(string colName)
        {
            return (colName.StartsWith("~*") && colName.Length > 3);
        }

        /// <summary>
        /// Dynamic property columns are named with a "~#" prefix; UpdateEditOptions shows them
        /// according to DynPropsVisible.
        /// </summary>
        public static bool ColIsDynProp(string colName)
        {
            return (colName.StartsWith("~#") && colName.Length > 3);
        }
        /// <summary>
        /// Covers both prefixed kinds and needs at least one character after the "~".
        /// </summary>
        public static bool ColIsDynPropOrPosition(string colName)
        {
            return (colName.StartsWith("~") && colName.Length > 2);
        }

        /// <summary>
        /// Merge two list of column name/prompt to the current Spreadsheet
        /// </summary>
        /// <param name="tagstring"></param>
        /// <param name="prompts"></param>
        private void MergeColumns(List<string> tagstring, List<string> prompts)
        {
            // i advances for every tag, including tags whose column already exists, so prompts[i]
            // stays paired with its tag. An existing column is never changed here.
            int i = 0;
            foreach (string tag in tagstring)
            {
                string colname = tag;

                if (DataGridView.Columns.Contains(tag) == false)
                {
                    int newcol = DataGridView.Columns.Add(tag, colname);
                    DataGridViewColumn col = DataGridView.Columns[newcol];
                    // The two-character prefix is dropped from the header: tag "~#Distance" with
                    // prompt "mm" gets the header "Distance" with "mm" on a second line.
                    if (ColIsDynPropOrPosition(tag))
                    {
                        //Dynamic Properties  columns
                        colname = colname.Substring(2);
                        col.HeaderText = colname;
                        col.DefaultCellStyle = style_dynamicProperty;
                        string PromptOfDynProp = prompts[i];
                        if (PromptOfDynProp != "")
                        {
                            col.HeaderText += Environment.NewLine + PromptOfDynProp;
                        }
                    }
                    else if (ColIsConst(tag))
                    {
                        // Constant columns are read-only, use the locked style and show their name
                        // without the leading "*".
                        col.ReadOnly = true;
                        col.Width = colLayoutName.Width;
                        col.HeaderText = colname.Substring(1);
                        col.DefaultCellStyle = cellstyleLocked;
                    }
                    else
                    {
                        col.ReadOnly = false;
                        string prompt = prompts[i];
                        if (prompt != "")
                        {
                            col.HeaderText += Environment.NewLine + "Prompt: " + prompt;
                        }
                        // Editable columns start at one and a half times the layout column width,
                        // for example 150 when that column is 100, truncated to an integer.
                        col.Width = (int)(colLayoutName.Width * 1.5);
                    }
                    //Column related to NA row possibilities
                    foreach (DataGridViewRow row in DataGridView.Rows)
                    {
                        // Rows already in the grid have no value for the new tag: the filter row
                        // gets "*", and each data row gets a locked "#N/A", the same as
                        // LoadAttToCell writes.
                        if (row.Index == 0)
                        {
                            //Row 0 is filter
                            row.Cells[col.Index].Value = "*";
                            row.Cells[col.Index].ReadOnly = true;
                            row.Cells[col.Index].Style = cellstyleFilter;
                        }
                        else
                        {
                            row.Cells[col.Index].Value = "#N/A";
                            row.Cells[col.Index].ReadOnly = true;
                            row.Cells[col.Index].Style = cellstyleLocked;
                            row.Cells[col.Index].ToolTipText = "Attribute not found";
                        }
                    }
                }

                i += 1;
            }
        }

        /// <summary>
        /// Load loaded drawing data into grid rows. dwgPaths : contains new row.
        /// </summary>
        /// <param name="dwgPaths">drawings paths for new rows</param>
        /// <param name="progress">Attached the progress bar</param>
        /// <param name="rowstoplace">Rows index of the new row lines. Missing element then the row will be added.</param>
        /// <remarks></remarks>
        private List<DataGridViewRow> LoadRows(List<string> dwgPaths, ProgressBar progress = null, List<int> rowstoplace = null)
        {
            // Returns the rows created, in creation order. When a rowstoplace entry is missing or
            // -1, rows are appended at the end.
            List<DataGridViewRow> result = new List<DataGridViewRow>();
            int i = -1;

            // One step per drawing, replacing the three-per-drawing maximum set by Load.
            if (progress != null)
                progress.Maximum = dwgPaths.Count;

            foreach (string dwgpath in dwgPaths)
            {
                i += 1;
                int firstrowindex = -1;
                if (rowstoplace != null)
                {
                    try
                    {
                        firstrowindex = rowstoplace[i];
                    }
                    catch
                    {
                    }
                }
                // The loop ends at the first path with no loaded data, so no rows are created for
                // that path or for any path after it.
                if (!DwgData.DwgDataCollection.ContainsKey(dwgpath))
                    break;

                var dwgdata = DwgData.DwgDataCollection[dwgpath];
                // A fresh list replaces whatever rows the drawing had recorded; AddBrefRow fills
                // it.
                dwgdata.mRows = new List<DataGridViewRow>();
                StepProgress();
                // A drawing that failed to open gets no rows, but its mRows list is still reset.
                if (!dwgdata.errorOpen)
                {
                    foreach (BdefData bdef in dwgdata.BdefDataCollection.Values)
                    {
                        // Only definitions that matched the search names produce rows. Once
                        // canceled, each remaining drawing stops at its first matched definition.
                        if (bdef.matched)
                        {
                            if (canceled == true)
                            {
                                break;
                            }
                            foreach (BrefData bref in bdef.BrefDatas)
                            {
                                DataGridViewRow newrow = AddBrefRow(bref, firstrowindex);
                                if (newrow != null)
                                {
                                    if (!result.Contains(newrow))
                                        result.Add(newrow);
                                    // Each row added moves the insert point down by one, so the
                                    // references of a drawing first shown at row 5 go to rows 5, 6
                                    // and 7 in their original order.
                                    if (firstrowindex >= 0)
                                    {
                                        try
                                        {
                                            //insert row at
                                            firstrowindex += 1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        public void GetRowProperties(DataGridViewRow row, out string DwgName, out string DwgPath)
        {
            // The drawing column holds the file name without its extension as its value and the
            // full path in its Tag.
            DwgName = row.Cells[colDrawingName.Index].Value.ToString();
            DwgPath = row.Cells[colDrawingName.Index].Tag.ToString();
        }

        /// <summary>
        /// Load block reference to the spreadsheet
        /// </summary>
        /// <param name="bref"></param>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        private DataGridViewRow AddBrefRow(BrefData bref, int rowIndex = -1)
        {
            // The ATTSYNC flag chooses which attribute list fills the row, matching the columns
            // built for that mode.
            List<AttData> bref_attdatas;
            if (ATTSYNC == true)
            {
                bref_attdatas = bref.attDatasSynced;
            }
            else
            {
                bref_attdatas = bref.attDatas;
            }

            // A reference with no attributes in the chosen list gets no row, and null is returned.
            // LoadRows and CloneSelectedRows both check for null.
            if (bref_attdatas.Count == 0)
            {
                return null;
            }

            int newrowindex;
            // -1 appends at the end. Any other index inserts a row there, and the new row takes
            // that index.
            if (rowIndex == -1)
            {
                newrowindex = DataGridView.Rows.Add();
            }
            else
            {
                newrowindex = rowIndex;
                DataGridView.Rows.Insert(rowIndex);
            }

            // The row is then added to its drawing's mRows list, which RemoveDrawingRows later
            // uses to find and delete it.
            DataGridViewRow newrow = DataGridView.Rows[newrowindex];

            //Register the row with its drawing
            bref.parent.parent.mRows.Add(newrow);
            string dwgpath = bref.parent.parent.dwgPath;

            // A clone shows "copy:" and its source's handle, and its handle cell Tag holds the new
            // BrefData. Other rows show the reference's own handle.
            if (bref.HasSource())
            {
                newrow.Cells[colHandle.Index].Value = prefix_for_clonedBrefData + bref.GetSource().handle.ToString();
                newrow.Cells[colHandle.Index].Tag = bref;
            }
            else
            {
                newrow.Cells[colHandle.Index].Value = bref.handle.ToString();
            }

            newrow.Cells[colDrawingName.Index].Value = Path.GetFileNameWithoutExtension(dwgpath);
            newrow.Cells[colDrawingName.Index].Tag = dwgpath;

            newrow.Cells[colLayoutName.Index].Value = bref.layout;
            // A layout value without "(" is treated as the name of an owner block, and a tooltip
            // says the reference is nested; the layout column header shows layouts in parentheses.
            if (! (bref.layout.Contains("(")))
            {
                newrow.Cells[colLayoutName.Index].ToolTipText = "This block is a nested in side an owner block names " + bref.layout;
            }

            newrow.Cells[colHandle.Index].Style = cellstyleLocked;
            newrow.Cells[colDrawingName.Index].Style = cellstyleLocked;
            newrow.Cells[colLayoutName.Index].Style = cellstyleLocked;

            int i = 0;
            foreach (DataGridViewColumn col in DataGridView.Columns)
            {
                DataGridViewCell cel = newrow.Cells[i];

                // Among the first four columns only "*Block Name" is filled here, because the
                // other three were set above. MLeader references get "MLeader | " before the name,
                // which is the form ImportData strips off.
                if (i <= 3)
                {
                    if (col.Name == "*Block Name")
                    {
                        if (bref.isLeader)
                        {
                            cel.Value = "MLeader | " + bref.EffectiveName;
                        }
                        else
                        {
                            cel.Value = bref.EffectiveName;
                        }
                        cel.Style = cellstyleLocked;
                    }
                }
                else
                {
                    // Each attribute column is matched by comparing its exact name with TagFull.
                    // When no attribute matches, the cell becomes a locked #N/A.
                    AttData attdata_temp = null;
                    foreach (AttData att in bref_attdatas)
                    {
                        if (att.TagFull() == col.Name)
                        {
                            attdata_temp = att;
                            break;
                        }
                    }
                    LoadAttToCell(attdata_temp, cel);
                }
                i += 1;
            }

            ResizeRow(newrow);

            // Clones are highlighted until UnhighlightCloneRows finds their data no longer has a
            // source.
            if (bref.HasSource())
                HighlightThis(newrow, true);
            return newrow;
        }

        /// <summary>
        /// Load attribute data to a single cell
        /// </summary>
        /// <param name="att"></param>
        /// <param name="cell"></param>
        private void LoadAttToCell(AttData att, DataGridViewCell cell)
        {
            // The missing-attribute look matches what MergeColumns gives older rows for new
            // columns. Otherwise the AttData draws itself and marks field or format text with the
            // red style.
            if (att == null)
            {
                cell.Value = "#N/A";
                cell.ReadOnly = true;
                cell.Style = cellstyleLocked;
                cell.ToolTipText = "Attribute not found";
                return;
            }

            att.LoadToCell(cell, style_cellhasformatorfield);
        }

        private void ResizeRow(DataGridViewRow row)
        {
            // Auto-sized rows are capped at a quarter of the grid height and made resizable, so
            // the user can enlarge them; a 400-pixel grid caps rows at 100.
            DataGridView.AutoResizeRow(row.Index);
            if (row.Height > (DataGridView.Height / 4))
            {
                row.Resizable = DataGridViewTriState.True;
                row.Height = (DataGridView.Height / 4);
            }
        }

        private void RemoveEmptyColumns()
        {
            // All rows, hidden ones included, are checked, so a column is deleted only when no row
            // has a value. Widths are saved first, so they come back if the column returns.
            SaveColumnWidths();
            foreach (DataGridViewColumn col in ColumnsWithNoValues())
            {
                DataGridView.Columns.Remove(col);
            }
        }

        /// <summary>
        /// Return Drawing paths of the selected rows
        /// </summary>
        public List<string> SelectedDwgPaths()
        {
            // Distinct drawing paths, read from the drawing cell's Tag, in the order their rows
            // appear in the selection; the filter row is skipped.
            List<string> result = new List<string>();
            foreach (DataGridViewRow row in SelectedRows(null))
            {
                if (row.Index > 0)//not starting row
                {
                    string st = row.Cells[colDrawingName.Index].Tag.ToString();
                    if (!(result.Contains(st)))
                        result.Add(st);
                }
            }
            return result;
        }

        /// <summary>
        /// Apply all the data for the current datagrid to the Drawings
        /// </summary>
        public bool Apply(bool fixBlocks = false)
        {
            // A null current database means AutoCAD has no open document. The method then logs,
            // shows the message and returns false without writing anything.
            if (Commons1.ThisDatabase() == null)
            {
                string msg = "AutoCAD is in no-document mode. Please open at least one Drawing to avoid error in some cases.";
                MessageBox.Show(msg, GetMessageBoxTitle());
                this.logHandler(msg, true);
                this.logHandler("*Cancel*", true);
                return false;
            }

            // An empty grid, or no loaded drawings, counts as success with nothing written.
            if (DataGridView.Rows.Count == 0)
                return true;

            SaveColumnWidths();

            //IF there are columns missing or hidden, user consent is required.
            if (DwgData.DwgDataCollection.Count == 0)
                return true;//DO NOTHING

            // Hidden data rows, or hidden editable columns, make the user choose. Cancel aborts
            // and returns false, Yes passes true to LoadFromSpreadSheet, and any other answer
            // passes false.
            bool confirm = true;
            bool asktoconfirm = false;
            foreach (DataGridViewRow row in DataGridView.Rows)
            {
                if (row.Index > 0 && !(row.Visible))
                {
                    asktoconfirm = true;
                    break;
                }                
            }
            if (!asktoconfirm)
            {
                foreach (DataGridViewColumn col in DataGridView.Columns)
                {
                    if (col.ReadOnly == false && !(col.Visible))
                    {
                        asktoconfirm = true;
                        break;
                    }
                }
            }            
            if (asktoconfirm)
            {
                OptionSelectForm optionForm = new OptionSelectForm();
                optionForm.ShowDialog();
                if (optionForm.DialogResult == DialogResult.Cancel)
                {
                    this.logHandler("*Cancel*", true);
                    return false;
                }
                else
                {
                    confirm = (optionForm.DialogResult == DialogResult.Yes);
                }
            }

            DwgData.LoadFromSpreadSheet(this, confirm);
            string fixResult = "";
            //Until job is done or canceled
            if (progBar != null)
            {
                progBar.Maximum = DwgData.DwgDataCollection.Count;
                progBar.Value = 0;
                progBar.Show();
            }
            if (cmdCancel != null)
            {
                cmdCancel.Show();
            }
            this.logHandler("", false);
            this.logHandler("START APPLYING CHANGES - BATCH PROCESS", false);
            this.logHandler("", false);
            canceled = false;
            foreach (DwgData dwgdata in DwgData.DwgDataCollection.Values)
            {
                if (canceled)
                {
                    break;
                }
                // fixResult collects error text from every drawing, and it is shown once after the
                // loop if it is not empty. Canceling stops before the next drawing.
                dwgdata.Apply(ATTSYNC, ref fixResult, fixBlocks);
                StepProgress();
            }
            // Rows whose clone data was written are turned back into plain rows before undo
            // tracking restarts.
            UnhighlightCloneRows();
            StartUndoList();
            if (progBar != null)
            {
                progBar.Hide();
            }
            if (cmdCancel != null)
            {
                cmdCancel.Hide();
            }

            if (fixResult != "")
            {
                MessageBox.Show("Errors occured:" + fixResult, AcadAttributeCommons.MessageBoxTitle);
            }

            if (canceled)
            {
                this.logHandler("--------------", false);
                this.logHandler("*CANCELLED*", false);
            }

            this.logHandler("", false);
            this.logHandler("END BATCH PROCESS", false);
            this.logHandler("", false);

            // True is returned even when the batch was canceled; the log shows the cancel.
            return true;
        }

        public string WildCards
        {
            get { return wildcards; }
        }

        /// <summary>
        /// Return distinct block names found in the spreadsheet or the loaded drawings
        /// </summary>
        /// <param name="includeunmatched"></param>
        /// <returns></returns>
        public List<string> BlockNames(bool includeunmatched = false)
        {
            // From the grid, names are read as shown, so MLeader rows keep their "MLeader | "
            // prefix and their case. From DwgData, names are upper-cased effective names of
            // definitions that have a reference or no reference list, whether they matched or not;
            // drawings that failed to open are skipped.
            List<string> result = new List<string>();

            if (includeunmatched == false)
            {
                foreach (DataGridViewRow row in DataGridView.Rows)
                {
                    if (row.Index > 0)//not starting row
                    {
                        string st = row.Cells["*Block Name"].Value.ToString();
                        if (!(result.Contains(st)))
                            result.Add(st);
                    }
                }
            }
            else
            {
                foreach (DwgData dwgdata in DwgData.DwgDataCollection.Values)
                {
                    if (!(dwgdata.errorOpen))
                    {
                        foreach (BdefData bdef in dwgdata.BdefDataCollection.Values)
                        {
                            if (bdef.BrefDatas == null || bdef.BrefDatas.Count > 0)
                            {
                                string st = bdef.EffectiveName.ToUpper();
                                if (!result.Contains(st))
                                    result.Add(st);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Find the row of a block reference in a drawing
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <param name="bref"></param>
        public DataGridViewRow FindRow(string dwgPath, BlockReference bref)
        {
            // A cloned row holds "copy:" and its source handle, so it does not match a reference's
            // own handle. Rows are matched on both the handle and the full drawing path.
            foreach (DataGridViewRow row in DataGridView.Rows)
            {
                if (row.Index > 0)
                {
                    if (row.Cells["*Handle Text"].Value.ToString() == bref.Handle.ToString() &&
                        row.Cells[colDrawingName.Index].Tag.ToString() == dwgPath)
                    {
                        return row;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get Drawing path and Handle of a row
        /// </summary>
        /// <param name="selectedrow"></param>
        /// <param name="dwgPath"></param>
        /// <param name="Handle"></param>
        /// <remarks></remarks>
        public void GetBrefOnRow(DataGridViewRow selectedrow, ref string dwgPath, ref string Handle)
        {
            // For a cloned row, Handle includes the "copy:" prefix.
            dwgPath = selectedrow.Cells[colDrawingName.Index].Tag.ToString();

            Handle = selectedrow.Cells["*Handle Text"].Value.ToString();
        }

        public BrefData GetBrefDataOnRow(DataGridViewRow selectedrow)
        {
            // The owning BrefData is taken from the last cell whose Tag is an AttData. A Tag of
            // another type, such as the BrefData on a clone's handle cell, fails the cast and is
            // skipped, and a row with no attribute cell returns null.
            BrefData result = null;

            foreach (DataGridViewCell cell in selectedrow.Cells)
            {
                try
                {
                    AttData attdata = (AttData)cell.Tag;
                    if (attdata != null)
                        result = attdata.parent;
                }
                catch
                {
                }
            }

            return result;
        }

        public override bool IsModified()
        {
            // A count of one or less means at most the filter row exists. Otherwise the grid is
            // passed to DwgData first, then each drawing is asked whether it changed in the
            // current ATTSYNC mode, and the first changed drawing ends the search.
            if (DataGridView.Rows.Count <= 1)
                return false;

            DwgData.LoadFromSpreadSheet(this, false);
            foreach (DwgData dwg in DwgData.DwgDataCollection.Values)
            {
                if (dwg.IsModified(ATTSYNC))
                    return true;
            }
            return false;
        }

        public bool IsModified_Primary()
        {
            // Imported data and an active ATTSYNC count as changes by themselves; otherwise the
            // base class decides.
            if (importedChanges || ATTSYNC)
                return true;
            return base.IsModified();
        }

        public void ClearMemory()
        {
            // Drops all drawing data but leaves the grid rows as they are, and saves the widths.
            DwgData.Clear();
            SaveColumnWidths();
        }

        public void UnhighlightCloneRows()
        {
            // A row whose BrefData no longer has a source, while its handle cell still starts with
            // the clone prefix, gets its own handle shown and its highlight removed. Hidden rows,
            // the filter row and rows whose data still has a source are left as they are.
            foreach (DataGridViewRow row in DataGridView.Rows)
            {
                if (row.Visible && row != filterrow)
                {
                    BrefData data = GetBrefDataOnRow(row);
                    if (data != null && !(data.HasSource()))
                    {
                        var cell = row.Cells[colHandle.Index];
                        if (cell.Value.ToString().StartsWith(prefix_for_clonedBrefData))
                        {
                            cell.Value = data.handle.ToString();
                            HighlightThis(row, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clone row
        /// </summary>
        public void CloneSelectedRows()
        {
            List<DataGridViewRow> rowstoclone = SelectedRows(null);

            if (rowstoclone != null && rowstoclone.Count > 0)
            {

                // Clones go after the row that is last in the selection list, and each clone that
                // gets a row moves the insert point down by one. With rows 3 and 4 selected in
                // that order, the clones land at 5 and 6.
                int insertrow = rowstoclone[rowstoclone.Count - 1].Index + 1;

                foreach (DataGridViewRow row in rowstoclone)
                {
                    DataGridViewRow newrow = CloneRow(row, insertrow);
                    if (newrow != null)
                    {
                        insertrow += 1;
                    }
                }
                ZebraThis();
                UpdateFilterStatus();
            }
        }

        /// <summary>
        /// Row variable is the original row to be clone
        /// </summary>
        /// <param name="row"></param>
        /// <param name="clonednewrowat"></param>
        /// <returns></returns>
        private DataGridViewRow CloneRow(DataGridViewRow row, int clonednewrowat)
        {
            // Rows without any AttData cell are logged and skipped. Otherwise Duplicate makes the
            // new BrefData, and AddBrefRow gives it a row, records the row with its drawing and
            // highlights it; a duplicate with no attributes gets no row.
            DataGridViewRow result = null;
            var bref_old = GetBrefDataOnRow(row);
            if (bref_old == null)
            {
                this.logHandler("No attribute found on a row.", false);
                return null;
            }
            //-------------------------------------------------
            /*Clone one!*/
            var bref_new = bref_old.Duplicate();
            //-------------------------------------------------

            result = AddBrefRow(bref_new, clonednewrowat);

            return result;
        }

        /// <summary>
        /// Show or hide position and dynamic property columns
        /// </summary>
        /// <param name="PositionVisible"></param>
        /// <param name="DynPropsVisible"></param>
        /// <remarks></remarks>
        public void UpdateEditOptions(bool PositionVisible, bool DynPropsVisible, bool NoNeedUpdateCells = true)
        {
            // Visibility is set for every position and dynamic property column. With
            // NoNeedUpdateCells false, the cells of those columns are redrawn: an AttData with a
            // non-null Imperial setting takes the static Imperial flag and reloads its cell, so
            // the value is reformatted as metric or imperial text. The progress bar is reset and
            // hidden once per column.
            foreach (DataGridViewColumn col in DataGridView.Columns)
            {
                if (ColIsPosition(col.Name))
                {
                    col.Visible = PositionVisible;
                }
                else if (ColIsDynProp(col.Name))
                {
                    col.Visible = DynPropsVisible;
                }

                if (progBar != null)
                {
                    progBar.Maximum = DataGridView.Rows.Count;
                    progBar.Value = 0;
                    progBar.Show();
                }

                //Change the number format
                if (NoNeedUpdateCells == false && ColIsDynPropOrPosition(col.Name))
                {
                    foreach (DataGridViewRow row in DataGridView.Rows)
                    {
                        StepProgress();
                        // The filter row and the new-row placeholder are skipped, and so are cells
                        // without an AttData.
                        if (row.IsNewRow == false && row != filterrow)
                        {
                            DataGridViewCell cell = row.Cells[col.Index];
                            if (cell.Tag != null)
                            {
                                AttData attdata = (AttData)cell.Tag;
                                bool? test = attdata.Imperial;
                                if (test != null)
                                {
                                    attdata.Imperial = Imperial;
                                    attdata.LoadToCell(cell, style_cellhasformatorfield);
                                }
                            }
                        }
                    }
                }
                if (progBar != null)
                {
                    progBar.Value = progBar.Maximum;
                    progBar.Hide();
                }
            }
        }

        /// <summary>
        /// Format a length value as metric or imperial text
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="Imperial"></param>
        /// <returns></returns>
        public static string ValueToString(double Value, bool? Imperial = false)
        {
            // A pattern in exponent form is replaced by "0", which then takes the zero-precision
            // branch below.
            if (Precision.Contains("E"))
            {
                Precision = "0";
            }

            // Zero is returned as "0" in both metric and imperial modes.
            if (Value == 0)
            {
                return "0";
            }

            if (Imperial != true)
            {
                // A precision that parses to zero, including the default "0.000", gives up to nine
                // decimals without trailing zeros, so 1.25 becomes "1.25".
                if (double.Parse(Precision) == 0)
                {
                    return Value.ToString("0.#########");
                }
                // Otherwise ones become zeros, zeros become optional digits, and a leading "#."
                // becomes "0.". So "0.01" turns into "0.##", and 3.14159 shows as "3.14" while 0.5
                // shows as "0.5".
                string tostring = Precision.Replace("1", "0").Replace("0", "#");
                tostring = tostring.Replace("#.", "0.");
                return Value.ToString(tostring);
            }
            else
            {
                // Imperial text gets unit marks and spaces between units, at the precision mapped
                // from Precision.
                int prec = PrecisionToImperialPrecision(Precision);
                return Commons4.LengthToArchitecture(Value, blnUnitTagOn:true, blnSpaceBetweenUnits: true, iPrecision: prec, Tolerant:true);
            }

        }

        public static int PrecisionToImperialPrecision(string Prec)
        {
            // 0.1 maps to 16 and 0.01 to 128, and every other value maps to 512; Prec must parse
            // as a double.
            int prec = 512;
            double value = double.Parse(Prec);
            if (value == 0.1)
            {
                prec = 16;
            }
            else if (value == 0.01)
            {
                prec = 128;
            }
            return prec;
        }

        public void HighlightModifiedCells_All()
        {
            // Visits every cell, including the filter row and the key columns; cells without an
            // AttData return early.
            foreach (DataGridViewRow row in DataGridView.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                    HighlightModifiedCells(cell);
            }
        }

        public void HighlightModifiedCells(DataGridViewCell cell)
        {
            // Cells outside the grid (negative index) and cells without an AttData are left alone.
            // The grid value is first written into the AttData, and the cell is marked when that
            // makes it modified or when its reference still has a source. Any error, such as a Tag
            // that is not an AttData, leaves the cell unchanged.
            try
            {
                if (cell.RowIndex < 0 || cell.ColumnIndex < 0)
                    return;

                AttData attdata = (AttData)cell.Tag;

                if (attdata == null)
                    return;

                attdata.LoadFromCell(cell);

                if (attdata.IsModified || attdata.parent.HasSource())
                    HighlightThis(cell, true);
                else
                    HighlightThis(cell, false);
            }
            catch
            {
            }
        }

        public void HighlightModifiedCells()
        {
            List<DataGridViewCell> modifiedcells = new List<DataGridViewCell>();
            try
            {
                // Only the cells recorded in the undo history are re-checked. If that query fails,
                // nothing is highlighted.
                this.UndoRedo_QueryModifiedCellsOnly(ref modifiedcells);
            }
            catch
            {
            }
            foreach (DataGridViewCell cell in modifiedcells)
            {
                HighlightModifiedCells(cell);
            }
        }

        public void RestoreOriginalValuesInSelection(object sender, EventArgs e)
        {
            // All selected cells are handled between StartGroupActions and EndGroupActions. For
            // each cell with an AttData, SetValue(null, null) is called, then the cell is reloaded
            // from the AttData and re-highlighted; cells that throw are skipped.
            StartGroupActions();

            foreach (DataGridViewCell cell in DataGridView.SelectedCells)
            {
                try
                {
                    AttData attdata = (AttData)cell.Tag;
                    if (attdata != null)
                    {
                        attdata.SetValue(null, null);
                        attdata.LoadToCell(cell, style_cellhasformatorfield);
                        HighlightModifiedCells(cell);
                    }
                }
                catch (Exception)
                {
                }
            }

            EndGroupActions();
        }

        /// <summary>
        /// Hide selected column(s)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks></remarks>
        public void HideSelectedColumns(object sender, EventArgs e)
        {
            // SelectedRows fills cols with the selected columns. Columns whose names start with
            // "*" stay visible, and a message is logged for each one.
            List<DataGridViewColumn> cols = new List<DataGridViewColumn>();
            SelectedRows(cols);
            foreach (DataGridViewColumn col in cols)
            {
                if (!(col.Name.StartsWith("*")))
                    col.Visible = false;
                else
                    this.logHandler("Key columns are always visible.", true);
            }
            UpdateFilterStatus();
        }

        /// <summary>
        /// Hide selected row(s)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks></remarks>
        public void HideSelectedRows(object sender, EventArgs e)
        {
            // Only the rows are hidden; afterwards the stripes and the visible-row count in the
            // status are recomputed.
            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            List<DataGridViewColumn> cols = new List<DataGridViewColumn>();
            rows = this.SelectedRows(cols);
            if (rows.Count > 0)
            {
                foreach (DataGridViewRow row in rows)
                {
                    row.Visible = false;
                }

                ZebraThis();
                UpdateFilterStatus();
            }
        }

        internal void GetCellAttData(DataGridViewCell cell, out AttData attdata, out AttData_Ex_Double attDouble, out AttData_Ex_String attString)
        {
            // Both typed outputs are null when the Tag is a plain AttData or null. A Tag of any
            // other type throws InvalidCastException.
            attdata = (AttData)cell.Tag;
            attDouble = attdata as AttData_Ex_Double;
            attString = attdata as AttData_Ex_String;
        }

        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DataGridViewCell _datagridview_cell_on_endedit = DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];

            AttData attdata;
            AttData_Ex_Double att_Ex_Double = null;
            AttData_Ex_String att_Ex_String = null;
            GetCellAttData(_datagridview_cell_on_endedit, out attdata, out att_Ex_Double, out att_Ex_String);
            // Editing can change wrapped text, so the row height is recomputed.
            ResizeRow(_datagridview_cell_on_endedit.OwningRow);

            if ((att_Ex_Double != null) | (att_Ex_String != null))
            {
                HandleExtendedEndEdit(att_Ex_Double, att_Ex_String, e);
            }
        }

        private void HandleExtendedEndEdit(AttData_Ex_Double attDouble, AttData_Ex_String attString,
    DataGridViewCellEventArgs e)
        {
        }

        // Check if cell contains fields or format code
        public bool cellIsFieldedOrFormat(DataGridViewCell cell, ref string special)
        {
            // Returns true and sets special when the AttData already holds edited MText code, or
            // when the cell text contains fields or format codes; in the second case that text is
            // cached as the code and the cell turns red. Plain text returns false and restores the
            // zebra style if the cell was red. A cell without an AttData returns false and leaves
            // special unchanged.
            AttData attdata = null;
            try
            {
                attdata = (AttData)cell.Tag;
                if (attdata == null)
                    return false;
            }
            catch
            {
                return false;//This cell has no data
            }

            string newvalue = cell.Value.ToString();
            special = null;

            // If edit code is availble, use it
            special = attdata.editedmtextcode;

            if (special == null)
            {
                // Check if cell contains fields or format code

                if (AcadAttributeCommons.TextStringHasFields(newvalue) || AcadAttributeCommons.TextStringHasFormat(newvalue))
                {
                    special = newvalue;
                    if (attdata.editedmtextcode == null)
                        attdata.editedmtextcode = special;
                    cell.Style = style_cellhasformatorfield;
                    return true;
                }
                else
                {
                    if (cell.Style == style_cellhasformatorfield)
                    {
                        ZebraThis(cell);
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Cell begin edit event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks></remarks>
        private void OnCellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            DataGridViewCell _datagridview_cell_on_beginedit = DataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex];

            AttData attdata;
            AttData_Ex_Double att_Ex_Double = null;
            AttData_Ex_String att_Ex_String = null;
            GetCellAttData(_datagridview_cell_on_beginedit, out attdata, out att_Ex_Double, out att_Ex_String);

            if (att_Ex_Double != null)
            {
                HandleExtendedBeginEdit(att_Ex_Double, null, e);
            }

            // A cell with a list of allowed values is never edited inline. Editing is cancelled
            // and a single-choice dialog opens with the current value preselected, and only OK
            // writes the chosen item.
            if (attdata.AllowedValues != null && attdata.AllowedValues.Count > 0)
            {
                e.Cancel = true;
                SelectObjectsDialog selectdialog = new SelectObjectsDialog();
                selectdialog.Title = "Select A Value";
                selectdialog.PopulateItems(attdata.AllowedValues);
                selectdialog.MultiSelect = false;
                selectdialog.SelectItem = attdata.Value;
                if (selectdialog.MyForm.ShowDialog(DataGridView.FindForm()) == System.Windows.Forms.DialogResult.OK)
                {
                    _datagridview_cell_on_beginedit.Value = selectdialog.SelectItem;
                }
                // The context menu is re-enabled after the dialog closes.
                DataGridView.ContextMenuStrip.Enabled = true;
                return;
            }

            string special = null;

            cellIsFieldedOrFormat(_datagridview_cell_on_beginedit, ref special);


            // Text with fields or format codes opens the attribute editor instead of inline
            // editing. Only OK writes the result back, through SetCellText.
            if (special != null)
            {
                e.Cancel = true;
                var field_format_editor = new AttributeEditorForm();
                DialogResult result = field_format_editor.EditAttribute(special, attdata, DataGridView.FindForm());
                if (result == DialogResult.OK)
                {
                    string temp_string = field_format_editor.GetEditedText();
                    // Line breaks are turned into \P: Windows line ends become a single \r first
                    // so they do not double, then lone \n become \r, and finally each \r becomes
                    // \P, so "A" CRLF "B" becomes "A\PB".
                    temp_string = temp_string.Replace(Environment.NewLine, "\r");
                    temp_string = temp_string.Replace("\n", "\r");
                    temp_string = temp_string.Replace("\r", @"\P");
                    SetCellText(temp_string, _datagridview_cell_on_beginedit);
                    ResizeRow(_datagridview_cell_on_beginedit.OwningRow);

                }
                this.DataGridView.ContextMenuStrip.Enabled = true;
                return;
            }
        }

        private void HandleExtendedBeginEdit(AttData_Ex_Double attDouble, AttData_Ex_String attString,
    DataGridViewCellCancelEventArgs e)
        {
        }

        private void SetCellText(string text, DataGridViewCell cell)
        {
            // Field text is stored as code while the cell shows its evaluated value. Format text
            // is stored and shown unchanged. Plain text clears the stored code and returns the
            // cell to its zebra style.
            AttData att = (AttData)cell.Tag;
            if (AcadAttributeCommons.TextStringHasFields(text))
            {
                att.editedmtextcode = text;
                cell.Value = att.Evaluate(text);
            }
            else if (AcadAttributeCommons.TextStringHasFormat(text))
            {
                att.editedmtextcode = text;
                cell.Value = text;

            }
            else
            {
                cell.Value = text;
                att.editedmtextcode = null;
                ZebraThis(cell);
            }

        }

        /// <summary>
        ///Copy method
        /// </summary>
        /// <param name="sourcecell"></param>
        /// <param name="targetcell"></param>

        protected override void cell_copy_to_cell(DataGridViewCell sourcecell, DataGridViewCell targetcell)
        {
            // Copies the value and carries the source's MText code along, turning the target red
            // when that code has fields or format codes. When the source has no AttData, the
            // pasted value itself becomes the target's code.
            AttData attsource = null;
            try
            {
                attsource = (AttData)sourcecell.Tag;
            }
            catch
            {
            }
            AttData atttarget = (AttData)targetcell.Tag;
            targetcell.Value = sourcecell.Value;
            //Hightlight copied cell
            ZebraThis(targetcell);
            if (attsource != null)
            {
                atttarget.editedmtextcode = attsource.editedmtextcode;
                if (AcadAttributeCommons.TextStringHasFields(atttarget.editedmtextcode == null ? "" : atttarget.editedmtextcode) || AcadAttributeCommons.TextStringHasFormat(atttarget.editedmtextcode == null ? "" : atttarget.editedmtextcode))
                {
                    targetcell.Style = style_cellhasformatorfield;
                }
            }
            else
            {
                atttarget.editedmtextcode = sourcecell.Value as string;
            }
        }

        public void LoadSelection(SelectionSet ssBrefs)
        {
            // Works on the active document. Its rows and DwgData are dropped, it is rescanned for
            // all block names with the selected object ids passed along, and Load then appends it
            // to the grid with MLeader search on.
            string dwgPath = Commons1.ThisDocument().Name;

            //Clear only the Drawing data
            RemoveDrawingRows(dwgPath, false);
            DwgData.LoadDrawing (dwgPath, new string[] {"*"}, false, true, false, ssBrefs.GetObjectIds());
            
            this.Load("*", new List<string>() { dwgPath }, true, false, false, true);
        }

        public void ImportData(List<string> dwgPaths, List<List<string>> data,List<string> headers)
        {
            // Drawings are scanned without filling the grid, and the grid itself keeps its rows
            // until Load clears them. Only references matched by handle and block name get values
            // and rows afterwards.
            this.Clear(true);
            //IF dwgPaths is empty, we will load all available Drawing in the folder project
            this.Load("*", dwgPaths, false, true, false, true);

            ForwardLog("", true);
            ForwardLog("Import Data: Clear current sessions and load imported Drawing list.", true);

            int id = 1;
            List<int> errorrows = new List<int>();
            List<string> msgBlkMismatch = new List<string>();
            List<string> msgTagNotFound = new List<string>();
            

            //start
            List<BrefData> matchedbrefs = new List<BrefData>();
            //Rows in Excel

            foreach (var row in data)
            {
                // Each data row is read by position: handle in column 0, drawing path in column 2
                // and block name in column 4. Attribute values start at column 5 and are matched
                // to headers at the same index.
                string handle = row[0];
                string MLeaderBlkName;
                string dwgpath = row[2];
                MLeaderBlkName = row[4].ToUpper();
                bool mleader = false;
                // A name shorter than ten characters makes Substring throw, and the catch keeps it
                // as a plain block name. "MLEADER | DOOR" becomes "DOOR" with mleader true,
                // mirroring the prefix AddBrefRow writes.
                try
                {
                    if (MLeaderBlkName.Substring(0, 10) == "MLEADER | ")
                    {
                        mleader = true;
                        MLeaderBlkName = MLeaderBlkName.Substring(10);
                    }
                }
                catch
                {

                }

                try
                {
                    // A path that is not loaded throws KeyNotFoundException, which the catch below
                    // records as an error row.
                    DwgData dwgdata = DwgData.DwgDataCollection[dwgpath];

                    if (dwgdata.errorOpen)
                    {                        
                        //could not open drawing
                        errorrows.Add(id);
                        ForwardLog("Error when load Drawing: " + dwgpath, true);
                        continue;
                    }

                    if (mleader == true)
                    {
                        // An MLeader row for a drawing not searched for MLeaders is skipped with a
                        // log line, and it is not added to the error rows.
                        if (dwgdata.searchMleader == false)
                        {
                            ForwardLog("MLeader block found in Excel data. You need to enable MLeader search to import this data.", true);
                            continue;
                        }
                    }

                    BrefData bref = dwgdata.GetBrefData(handle);
                    if (bref == null)
                    {
                        errorrows.Add(id);
                        // The reported row number is id + 1, so the first data row is reported as
                        // 2.
                        ForwardLog("Error block not found: " + "rowID = " + (id + 1) + " . Handle = " + handle, true);
                        continue;
                    }

                    //EXCEL BLOCK NAME NOT MATCH - CATEGORIZED THIS ERROR
                    if (bref.EffectiveName.ToUpper() != MLeaderBlkName)
                    {
                        // A handle found under a different block name counts as a mismatch, and
                        // none of that row's values are written.
                        msgBlkMismatch.Add(MLeaderBlkName + " - row " + (id + 1).ToString());
                        continue;
                    }

                    //FOUND BLOCK -> LOAD DATA TO SPREADSHEET
                    matchedbrefs.Add(bref);
                    int i = 0;
                    foreach (var val in row)
                    {                        
                        //skip default columns
                        if (i <= 4)
                        {
                            i += 1;
                            continue;
                        }

                        // "#N/A" marks an attribute the block did not have, so it is not written.
                        if (val == "#N/A")
                        {
                            i += 1;
                            continue;
                        }
                        
                        bool tagfound = false;
                        // Headers are cut at the first line feed, trimmed and upper-cased, and a
                        // leading "*" or "#" gets "~" in front, so "#Width" plus a prompt line
                        // becomes "~#WIDTH" and is compared with the upper-cased TagFull.
                        string tag_ = headers[i];
                        if  (  tag_.IndexOf("\n")>=0 ) 
                           tag_  =tag_ .Substring(0,tag_ .IndexOf("\n"));

                        tag_ = tag_.Trim().ToUpper();

                        if (tag_.StartsWith("*") || tag_.StartsWith("#"))
                            tag_ = "~" + tag_;

                        List<List<AttData>> searchingdata_list = new List<List<AttData>>();

                        // The value is written into every matching attribute in both the unsynced
                        // and synced lists, so it holds in either ATTSYNC mode.
                        searchingdata_list.Add(bref.attDatas);
                        searchingdata_list.Add(bref.attDatasSynced);

                        foreach (List<AttData> searchingdata in searchingdata_list)
                        {
                            foreach (AttData att in searchingdata)
                            {
                                if (att.TagFull().ToUpper() == tag_)
                                {
                                    tagfound = true;
                                    // A null cell is written as an empty string.
                                    if (val == null)
                                    {
                                        att.SetValue("", null);
                                    }
                                    else
                                    {
                                        att.SetValue(val, null);
                                    }
                                }
                            }
                        }

                        // Each unknown tag is logged and reported only once, however many rows use
                        // it.
                        if ((tagfound == false) && (msgTagNotFound.Contains(tag_) == false))
                        {
                            ForwardLog("Attribute tag (in excel) not found in block: " + tag_, true);
                            msgTagNotFound.Add(tag_);
                        }
                        i += 1;
                    }
                }
                catch (Exception ex)
                {
                    errorrows.Add(id);
                    ForwardLog("Error when load Drawing: " + dwgpath, true);
                    ForwardLog("Error: " + ex.Message, true);
                }
                finally
                {
                    id += 1;
                }
            }

            ForwardLog(matchedbrefs.Count.ToString() + " block(s) in Excel data found.", true);

            AppendImportedDataToSpreadsheet(matchedbrefs);

            //--------------------------------------------
            importedChanges = false;
            // Any matched reference marks the session as changed, which IsModified_Primary
            // reports.
            if (matchedbrefs.Count > 0)
                importedChanges = true;

            //Done Error Report
            ReportImportErrors(errorrows, msgBlkMismatch, msgTagNotFound);

            if (importedChanges == true)
            {
                //Result coloring
                HighlightModifiedCells_All();
            }
        }

        /// <summary>
        /// Called when create an after-import spreadsheet
        /// </summary>
        /// <param name="brefs"></param>
        private void AppendImportedDataToSpreadsheet(List<BrefData> brefs)
        {
            // Only the tags of the matched references are merged as columns, and their rows are
            // appended at the end, so after ImportData the grid shows only the imported
            // references.
            EndUndoList();

            // Add column base on tag
            List<string> tag = null;
            List<string> prompt = null;
            // This overload builds the tag and prompt lists from the given references only,
            // instead of from every loaded drawing.
            DwgData.GetColumnNames(ref tag, ref prompt, brefs);
            MergeColumns(tag, prompt);

            ApplySavedColumnWidths(false);

            // import row(s)
            foreach (BrefData data in brefs)
            {
                AddBrefRow(data);
            }

            ZebraThis();

            SetFilter();
            DataGridView.Columns[3].Frozen = true;//last column used to be Frozen

            FilterNAColumns();
            UpdateFilterStatus();
            StartUndoList();
        }

        private string ReportImportErrors(List<int> errorrows, List<string> blkMismatches, List<string> tagsNotFound)
        {
            // Builds up to three sections: invalid drawings or missing blocks (numbers shown as id
            // + 1), block-name mismatches, and unknown tags. The text is logged and shown in a
            // message box only when at least one section exists.
            StringBuilder _errormsg = new StringBuilder();

            if (errorrows.Count > 0)
            {
                _errormsg.Append(Environment.NewLine);
                _errormsg.Append("Row(s) in Excel where Drawing is invalid or block not found:" + Environment.NewLine);
                _errormsg.Append("----------" + Environment.NewLine);
                foreach (int id in errorrows)
                    _errormsg.Append((id + 1).ToString() + " ; ");
                _errormsg.Append(Environment.NewLine);
                _errormsg.Append(Environment.NewLine);
            }

            if (blkMismatches.Count > 0)
            {
                _errormsg.Append(Environment.NewLine);
                _errormsg.Append("Row(s) in Excel where found block doesn't match Block Name column:" + Environment.NewLine);
                _errormsg.Append("----------" + Environment.NewLine);
                foreach (var err in blkMismatches)
                    _errormsg.Append(err + " ; ");
                _errormsg.Append(Environment.NewLine);
                _errormsg.Append(Environment.NewLine);
            }

            if (tagsNotFound.Count > 0)
            {
                _errormsg.Append(Environment.NewLine);
                _errormsg.Append("Attribute Tag(s) that not found in Block(s):" + Environment.NewLine);
                _errormsg.Append("----------" + Environment.NewLine);
                foreach (var err in tagsNotFound)
                    _errormsg.Append(err + "; ");
            }

            if (_errormsg.Length > 0)
            {
                this.logHandler(_errormsg.ToString(), true);
                MessageBox.Show(_errormsg.ToString(), AcadAttributeCommons.MessageBoxTitle);
            }

            return null;
        }
    }
}
