/*
 * Opens a window whose grid edits block attributes across a list of drawings. Main first adds a
 * new current document, then activates dgvAttributesSpreadsheet with the key in args[0], and only
 * then builds the form. The form creates the sheet over its grid, progress bar and cancel button,
 * and wires the sheet's log events into the text box. Buttons and checkboxes run their actions
 * through Run, so an exception lands in the log instead of ending the message loop. Closing the
 * form disposes the sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrimeBex;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENROTOR.Example
{
    /// <summary>
    /// The host's part: a current drawing, the licence key from the user, and one form around the spreadsheet.
    /// Usage: FENROTOR.Example.exe LICENCE-KEY DRAWING [DRAWING ...]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Fewer than two arguments means the key or every drawing is missing, so only the
            // usage line is written and no document or form is created.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: FENROTOR.Example.exe LICENCE-KEY DRAWING [DRAWING ...]");
                return;
            }
            // AutoCAD starts with a new drawing as the current document
            AcadApp.DocumentManager.Add("");
            dgvAttributesSpreadsheet.Activate(args[0]);
            // Skip(1) drops the key, and each remaining argument is made absolute against the
            // working directory before the form gets the list.
            Application.Run(new ExampleForm(args.Skip(1).Select(Path.GetFullPath).ToList()));
        }
    }

    internal class ExampleForm : Form
    {
        private readonly dgvAttributesSpreadsheet sheet;
        private readonly List<string> drawings;
        private readonly TextBox txtBlockNames = new TextBox { Text = "*", Width = 160 };
        private readonly TextBox txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 120 };
        private readonly CheckBox chkPositions = new CheckBox { Text = "Positions", AutoSize = true };
        private readonly CheckBox chkDynProps = new CheckBox { Text = "Dynamic properties", AutoSize = true };
        private readonly CheckBox chkImperial = new CheckBox { Text = "Imperial", AutoSize = true };
        private readonly CheckBox chkAttSync = new CheckBox { Text = "ATTSYNC", AutoSize = true };

        public ExampleForm(List<string> dwgs)
        {
            drawings = dwgs;
            Text = "FENROTOR Attribute Grid - example";
            Width = 1000;
            Height = 650;
            var grid = new DataGridView { Dock = DockStyle.Fill };
            var progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 12 };
            var cancel = new Button { Text = "Cancel", AutoSize = true };
            var status = new Label { AutoSize = true };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            bar.Controls.Add(new Label { Text = "Blocks:", AutoSize = true });
            bar.Controls.Add(txtBlockNames);
            // The lambda reads the sheet field only when clicked, so it can be built here before
            // sheet is assigned below. Load always gets the fixed flags false, false, false, true,
            // and the checkboxes do not feed into it.
            bar.Controls.Add(NewButton("Load", (s, e) => sheet.Load(txtBlockNames.Text, drawings, false, false, false, true)));
            bar.Controls.Add(NewButton("Apply", (s, e) => sheet.Apply()));
            bar.Controls.Add(NewButton("Clone selected rows", (s, e) => sheet.CloneSelectedRows()));
            bar.Controls.AddRange(new Control[] { chkAttSync, chkPositions, chkDynProps, chkImperial, cancel, status });
            Controls.Add(grid);
            Controls.Add(progress);
            Controls.Add(txtLog);
            Controls.Add(bar);

            // The cancel button is only placed in the bar above and gets no handler here; it is
            // handed to the sheet with the grid and progress bar.
            sheet = new dgvAttributesSpreadsheet(grid, progress, cancel);
            sheet.lbFilterStatus = status;
            // The critical flag is ignored, so critical and ordinary messages are appended the
            // same way.
            sheet.Log += (text, critical) => txtLog.AppendText(text + Environment.NewLine);
            sheet.LogSumOnDrawing += (dwg, msg) => txtLog.AppendText(Path.GetFileName(dwg) + ": " + msg + Environment.NewLine);
            // This handler does not go through Run, so an exception thrown after a cell edit is
            // not caught by the form.
            grid.CellEndEdit += (s, e) => sheet.HighlightModifiedCells();
            chkAttSync.CheckedChanged += (s, e) => Run(() => sheet.ATTSYNC = chkAttSync.Checked);
            // One handler is shared by the three option boxes, so a change to any of them pushes
            // the state of all three.
            EventHandler options = (s, e) => Run(UpdateEditOptions);
            chkPositions.CheckedChanged += options;
            chkDynProps.CheckedChanged += options;
            chkImperial.CheckedChanged += options;
            FormClosed += (s, e) => sheet.Dispose();
        }

        /// <summary>
        /// The three static options are set first, then positions and dynamic properties go to the
        /// sheet as arguments with the third argument fixed false. Imperial is set only on the
        /// static field and is not passed.
        /// </summary>
        private void UpdateEditOptions()
        {
            dgvAttributesSpreadsheet.EditPositions = chkPositions.Checked;
            dgvAttributesSpreadsheet.EditDynProps = chkDynProps.Checked;
            dgvAttributesSpreadsheet.Imperial = chkImperial.Checked;
            sheet.UpdateEditOptions(chkPositions.Checked, chkDynProps.Checked, false);
        }

        private Button NewButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            // The original sender and event arguments are forwarded unchanged, with Run around the
            // call.
            button.Click += (s, e) => Run(() => click(s, e));
            return button;
        }

        /// <summary>
        /// Runs a user's action; what goes wrong goes to the log
        /// </summary>
        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Only the message is kept, not the stack trace. Whatever the action changed
                // before it failed stays changed.
                txtLog.AppendText("Error: " + ex.Message + Environment.NewLine);
            }
        }
    }
}
