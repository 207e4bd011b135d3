/*
 * Drives the real PdfTemplateForm through PdfTemplateSettingsEditor.EditValue. FillingEditor
 * overrides CreateForm so that a WinForms timer waits until the dialog is visible and then runs
 * the test's action once. The action sets properties, selects grid rows, clicks buttons by control
 * name, and ends the modal dialog with OK or Cancel. Any exception thrown by the action is stored
 * in Failure and closes the form, so each test checks that Failure is null before looking at the
 * returned settings.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// The template settings editor shows the real dialog; a timer fills it once it is shown and closes it.
    /// </summary>
    public class TemplateFormTests
    {
        [Fact]
        public void OkReturnsTheSettingsEditedInTheDialog()
        {
            var template = Path.GetTempFileName();
            // Holds the template or JavaScript error text shown after each of the three states set
            // below.
            var errors = new string[3];
            var editor = new FillingEditor(form =>
            {
                // A missing template file gives "The file does not exist.". An empty template with
                // a JavaScript file gives a warning, and an existing file clears the error.
                form.TemplateFile = template + ".missing";
                errors[0] = form.TemplateFileErrorText;
                form.TemplateFile = "";
                form.JavaScriptFile = "data.js";
                errors[1] = form.JavaScriptFileErrorText;
                form.TemplateFile = template;
                errors[2] = form.TemplateFileErrorText;

                // Removing the selected row 0 leaves only "b.pdf".
                form.AttachedFileNames = new[] { "a.pdf", "b.pdf" };
                Select(form, "attachmentsControl", 0);
                Click(form, "removeAttachmentsButton");

                // Row index 2 can be selected after setting two names, so the grid holds three
                // rows. The remove, move-up, move-down and remove steps are expected to end with
                // the reserved content entry followed by x.pdf.
                form.EmbeddedFileNames = new[] { "x.pdf", "y.pdf" };
                Select(form, "embeddedContentControl", 2);
                Click(form, "removeEmbeddedContentButton");
                Click(form, "embedMoveUpButton");
                Select(form, "embeddedContentControl", 0);
                Click(form, "embedMoveDownButton");
                Select(form, "embeddedContentControl", 2);
                Click(form, "removeEmbeddedContentButton");

                form.ViewImageBackgroundColor = Color.Red;
                ((Button)form.AcceptButton).PerformClick();
            });

            // The context, provider and old value are all null here, and EditValue returns once
            // the dialog closes.
            var result = (PdfTemplateSettings)editor.EditValue(null, null, null);

            Assert.Null(editor.Failure);
            Assert.Equal(new[] { "The file does not exist.", "This JavaScript file will not be used unless a template file is specified.", "" }, errors);
            Assert.Equal(template, result.TemplateFile);
            Assert.Equal("data.js", result.JavaScriptFile);
            Assert.Equal(new[] { "b.pdf" }, result.AttachedFileNames);
            Assert.Equal(new[] { ReservedWords.Pdf3DAndTemplateContentFile, "x.pdf" }, result.EmbeddedFileNames);
            Assert.Equal(Color.Red.ToArgb(), result.ViewImageBackgroundColor.ToArgb());
            File.Delete(template);
        }

        [Fact]
        public void CancelReturnsACopyOfTheOldSettings()
        {
            // Cancel must return a new instance that still holds these values, even though the
            // dialog changed them.
            var old = new PdfTemplateSettings { TemplateFile = "old.pdf", AttachedFileNames = new[] { "a.pdf" } };
            var editor = new FillingEditor(form =>
            {
                form.TemplateFile = "new.pdf";
                form.AttachedFileNames = new string[0];
                ((Button)form.CancelButton).PerformClick();
            });

            var result = (PdfTemplateSettings)editor.EditValue(null, null, old);

            Assert.Null(editor.Failure);
            Assert.NotSame(old, result);
            Assert.Equal("old.pdf", result.TemplateFile);
            Assert.Equal(new[] { "a.pdf" }, result.AttachedFileNames);
        }

        private static void Select(Form form, string gridName, int row)
        {
            // The grid is looked up by name among the form's direct child controls. SelectedRow
            // takes the data item at that index of the grid's DataSource list.
            var grid = (SelmevexGridControl)form.Controls[gridName];
            grid.SelectedRow = ((IList)grid.DataSource)[row];
        }

        private static void Click(Form form, string buttonName)
        {
            ((Button)form.Controls[buttonName]).PerformClick();
        }

        /// <summary>
        /// Creates the real form and fills it from a timer once the form is shown.
        /// </summary>
        private class FillingEditor : PdfTemplateSettingsEditor
        {
            private readonly Action<PdfTemplateForm> fill;

            public FillingEditor(Action<PdfTemplateForm> fill)
            {
                this.fill = fill;
            }

            public Exception Failure { get; private set; }

            protected override IPdfTemplateForm CreateForm()
            {
                var form = new PdfTemplateForm();
                // This is the WinForms timer, so its ticks run on the UI thread while the modal
                // dialog's message loop is running, every 100 ms.
                var timer = new Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    // Ticks that arrive before the dialog is shown are ignored.
                    if (!form.Visible)
                    {
                        return;
                    }
                    // The timer is stopped before the action runs, so the action runs only once,
                    // even though it closes the dialog.
                    timer.Stop();
                    try
                    {
                        fill(form);
                    }
                    catch (Exception ex)
                    {
                        Failure = ex;
                        // Closing the form ends the modal loop, so EditValue returns and the test
                        // can report the stored exception.
                        form.Close();
                    }
                };
                timer.Start();
                return form;
            }
        }
    }
}
