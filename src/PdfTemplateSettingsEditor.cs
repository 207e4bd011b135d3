/*
 * Edits a PdfTemplateSettings value from a property grid through a modal form. EditValue creates
 * the form, and InitializeFormData fills it from the settings while form events are suppressed;
 * then the form is shown. While the form is open, the three change handlers write form values
 * straight back into the settings object held in a field and refresh the error texts for the
 * template and JavaScript paths. On cancel EditValue returns a snapshot taken before editing, and
 * on OK it returns the edited object.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;

using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Editor for pdf template settings.
    /// </summary>
    public class PdfTemplateSettingsEditor : UITypeEditor
    {
        #region Public Methods

        // Gets the edit style.
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // Modal makes the property grid show a button that opens the dialog through EditValue.
            return UITypeEditorEditStyle.Modal;
        }

        // Edits the value.
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Create the form.

            form = CreateForm();

            // Copy the settings

            settings = value as PdfTemplateSettings;
            // When an existing settings object is passed in, it is edited in place, so this copy
            // is the only record of its earlier state; when none is passed, editing starts on a
            // fresh instance and no copy exists.
            PdfTemplateSettings settingsCopy = null;
            if (settings == null)
            {
                settings = new PdfTemplateSettings();
            }
            else
            {
                settingsCopy = new PdfTemplateSettings(settings);
            }

            // Initialize the form.

            form.TemplateFileChanged += FormTemplateFileChanged;
            form.JavaScriptFileChanged += FormJavaScriptFileChanged;
            form.AttributeDataMethodChanged += FormAttributeDataMethodChanged;

            // Called after the handlers are attached; the ignoreFormEvents flag it sets stops the
            // assignments to the form from being echoed back into the settings.
            InitializeFormData();

            // Show the form.

            form.ShowDialog();

            // Return if OK was not pressed.

            if (!form.OkPressed)
            {
                // Gives back the pre-edit copy, which is null when the incoming value was not a
                // PdfTemplateSettings.
                return settingsCopy;
            }

            // Return the edited settings.

            PdfTemplateSettings editedSettings = settings;

            // Done with the form.

            form = null;
            // Clearing the fields drops the references to this call's form and settings; the next
            // EditValue call assigns them again.
            settings = null;

            return editedSettings;
        }

        #endregion

        #region Private Methods

        // Initializes the form data.
        private void InitializeFormData()
        {
            ignoreFormEvents = true;
            form.TemplateFile = settings.TemplateFile;
            form.JavaScriptFile = settings.JavaScriptFile;
            form.EmbedXmlAttributeData = settings.EmbedXmlAttributeData;
            form.EmbedViewImages = settings.EmbedViewImages;
            form.ViewImageHeight = settings.ViewImageHeight;
            form.ViewImageWidth = settings.ViewImageWidth;
            form.ViewImageBackgroundColor = settings.ViewImageBackgroundColor;
            form.AttachedFileNames = settings.AttachedFileNames;
            form.EmbeddedFileNames = settings.EmbeddedFileNames;
            // The error texts are computed from the settings rather than the form, which holds the
            // same values at this point.
            UpdateAllErrorText();
            ignoreFormEvents = false;
        }

        // Template file changed.
        private void FormTemplateFileChanged(object sender, EventArgs e)
        {
            // Ignore if initializing the form data.

            if (ignoreFormEvents)
            {
                return;
            }

            // Update the setting.

            try
            {
                // A template change also re-runs the JavaScript check, because that message
                // depends on whether a template is set; any exception from storing or checking the
                // path is shown as the template error text instead.
                settings.TemplateFile = form.TemplateFile;
                UpdateAllErrorText();
            }
            catch (Exception ex)
            {
                form.TemplateFileErrorText = ex.Message;
            }
        }

        // Export attribute data method changed.
        private void FormAttributeDataMethodChanged(object sender, EventArgs e)
        {
            // Ignore if initializing the form data.

            if (ignoreFormEvents)
            {
                return;
            }

            // Update the settings.

            settings.EmbedXmlAttributeData = form.EmbedXmlAttributeData;
            // Copies every non-path value from the form in one go, including both file lists,
            // whichever control raised the event; none of the error texts depend on these values.
            settings.EmbedViewImages = form.EmbedViewImages;
            settings.ViewImageHeight = form.ViewImageHeight;
            settings.ViewImageWidth = form.ViewImageWidth;
            settings.ViewImageBackgroundColor = form.ViewImageBackgroundColor;
            settings.AttachedFileNames = form.AttachedFileNames;
            settings.EmbeddedFileNames = form.EmbeddedFileNames;
        }

        // Updates all the error text.
        private void UpdateAllErrorText()
        {
            form.TemplateFileErrorText = GetMissingFileErrorText(settings.TemplateFile);
            UpdateJavaScriptFileErrorText();
        }

        // JavaScript file changed.
        private void FormJavaScriptFileChanged(object sender, EventArgs e)
        {
            // Ignore if initializing the form data.

            if (ignoreFormEvents)
            {
                return;
            }

            // Update the settings.

            settings.JavaScriptFile = form.JavaScriptFile;
            UpdateJavaScriptFileErrorText();
        }

        // Updates the JavaScript error text.
        private void UpdateJavaScriptFileErrorText()
        {
            // A JavaScript path with no template gets a warning instead of an existence check, so
            // an empty TemplateFile with a JavaScriptFile set shows the unused-file message even
            // when the script exists.
            if (string.IsNullOrEmpty(settings.TemplateFile) && !string.IsNullOrEmpty(settings.JavaScriptFile))
            {
                form.JavaScriptFileErrorText = "This JavaScript file will not be used unless a template file is specified.";
            }
            else
            {
                form.JavaScriptFileErrorText = GetMissingFileErrorText(settings.JavaScriptFile);
            }
        }

        // Gets the missing file error text.
        private static string GetMissingFileErrorText(string filePath)
        {
            // Preprocessor variables in the path are expanded before the check, so the expanded
            // path is the one tested; an existing file or a path that expands to empty gives no
            // message, and anything else gives the missing-file text.
            ScriptPreprocessor processor = new ScriptPreprocessor(CoreToolkitFactory.Instance.PreprocessorVariables);
            filePath = processor.Process(filePath);
            if (File.Exists(filePath))
            {
                return "";
            }
            return string.IsNullOrEmpty(filePath) ? "" : "The file does not exist.";
        }

        /// <summary>
        /// Creates a PDF template form.
        /// </summary>
        protected virtual IPdfTemplateForm CreateForm()
        {
            // Overriding this lets a derived editor supply another IPdfTemplateForm
            // implementation.
            return new PdfTemplateForm();
        }

        /// <summary>
        /// State for the current EditValue call; the handlers rely on form and settings being set,
        /// and ignoreFormEvents is true only while InitializeFormData runs.
        /// </summary>
        private IPdfTemplateForm form;
        private PdfTemplateSettings settings;
        private bool ignoreFormEvents;

        #endregion
    }
}
