/*
 * Collects the settings for a PDF export in a modal dialog: a template file, an optional
 * JavaScript file, a list of attachments, an ordered list of embedded content, and options for XML
 * data and view images. The two file lists are BindingLists bound to grid controls, and any change
 * to them, to the checkboxes, to the image size or to the color raises AttributeDataMethodChanged.
 * Text edits in the two file boxes raise TemplateFileChanged or JavaScriptFileChanged instead. The
 * embedded list keeps a fixed "Template and 3D" row that cannot be edited or removed and that the
 * EmbeddedFileNames property maps to a reserved word. The advanced controls stay hidden until F5
 * is pressed, and OkPressed is set only by the OK button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// This class is used to get a filename for a PDF template file for export to PDF.
    /// </summary>
    public partial class PdfTemplateForm : Form, IPdfTemplateForm
    {
        /// <summary>
        /// Called when the template file name has changed.
        /// </summary>
        public event EventHandler<EventArgs> TemplateFileChanged;

        /// <summary>
        /// Called when the JavaScript file name has changed.
        /// </summary>
        public event EventHandler<EventArgs> JavaScriptFileChanged;

        /// <summary>
        /// Called when the XML embedding method has changed.
        /// </summary>
        public event EventHandler<EventArgs> AttributeDataMethodChanged;

        /// <summary>
        /// Backs the attachments grid; appends from the file dialog and removals both flow through
        /// ListChanged.
        /// </summary>
        private readonly BindingList<AttachedFilename> attachedFilenames = new BindingList<AttachedFilename>();
        /// <summary>
        /// Backs the embedded content grid; its order is user-controlled by the move buttons and is
        /// kept in the EmbeddedFileNames result.
        /// </summary>
        private readonly BindingList<AttachedFilename> embeddedFileNames = new BindingList<AttachedFilename>();

        /// <summary>
        /// Display text of the placeholder row; it is swapped with
        /// ReservedWords.Pdf3DAndTemplateContentFile whenever EmbeddedFileNames is read or written.
        /// </summary>
        private const string TemplateAnd3D = "Template and 3D";

        /// <summary>
        /// Instantiates a new PdfTemplateForm
        /// </summary>
        public PdfTemplateForm()
        {
            // Must run first, because it creates every control used below.
            InitializeComponent();

            attachmentsControl.AddColumn("Filename", true, "Filename", UI.Interfaces.DataObjects.SelmevexSpecialEditorType.None, 50, 454);
            attachmentsControl.DataSource = attachedFilenames;

            // The placeholder is added before the ListChanged handler is attached further down, so
            // construction raises no AttributeDataMethodChanged.
            AddFiles(embeddedFileNames, new[] { TemplateAnd3D });
            embeddedContentControl.AddColumn("Filename", true, "Filename", UI.Interfaces.DataObjects.SelmevexSpecialEditorType.None, 50, 454);
            embeddedContentControl.DataSource = embeddedFileNames;
            // Only the placeholder row is locked; other rows stay editable in the grid.
            embeddedContentControl.CellEdit += (sender, args) => args.CanEdit = args.Row is AttachedFilename afn && afn.Filename != TemplateAnd3D;

            templateFileEdit.ButtonClick += TemplateFileEditButtonClick;
            templateFileEdit.EditTextChanged += TemplateFileEditTextChanged;

            javascriptFileEdit.ButtonClick += JavascriptFileEditButtonClick;
            javascriptFileEdit.EditTextChanged += JavascriptFileEditTextChanged;

            embedXmlCheckbox.CheckedChanged += EmbedXmlCheckboxCheckedChanged;
            imageWidthControl.TextChanged += ImageWidthControlTextChanged;
            imageHeightControl.TextChanged += ImageHeightControlTextChanged;
            selmevexColorPicker1.ColorChanged += SelmevexColorPicker1ColorChanged;

            // Both lists share one handler, so any add, remove, edit or move in either list raises
            // AttributeDataMethodChanged.
            attachedFilenames.ListChanged += FilenamesListChanged;
            embeddedFileNames.ListChanged += FilenamesListChanged;

            // KeyPreview is set on the form, so the form sees F5 even when a child control has
            // focus.
            KeyDown += HandleKeyDown;
        }

        // A hidden shortcut (F5) that shows the advanced controls
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // One-way: nothing hides these controls again, and the form is enlarged to 640 x 800.
            if (e.KeyCode == Keys.F5)
            {
                javascriptFileEdit.Visible = true;
                javascriptFileLabel.Visible = true;
                javascriptFileLabel2.Visible = true;
                embedXmlCheckbox.Visible = true;
                includeImageDataControl.Visible = true;
                imageBackgroundLabel.Visible = true;
                selmevexColorPicker1.Visible = true;
                imageHeightControl.Visible = true;
                imageWidthControl.Visible = true;
                imageHeightLabel.Visible = true;
                imageWidthLabel.Visible = true;
                Size = new Size(640, 800);
            }
        }

        private void FilenamesListChanged(object sender, ListChangedEventArgs e)
        {
            FireAttributeDataMethodChanged();
        }

        /// <summary>
        /// Shows the form modally
        /// </summary>
        public new void ShowDialog()
        {
            // Hides Form.ShowDialog and discards its DialogResult; callers read OkPressed instead,
            // which stays false when the form is closed by Cancel or Escape.
            base.ShowDialog();
        }

        /// <summary>
        /// Sets or gets the error text for the template file
        /// </summary>
        public string TemplateFileErrorText
        {
            get => templateFileEdit.ErrorText;

            set => templateFileEdit.ErrorText = value;
        }

        /// <summary>
        /// Sets or gets the error text for the javascript file
        /// </summary>
        public string JavaScriptFileErrorText
        {
            get => javascriptFileEdit.ErrorText;

            set => javascriptFileEdit.ErrorText = value;
        }

        private void TemplateFileEditTextChanged(object sender, EventArgs e)
        {
            // Fires on every text change, including each typed character and assignments through
            // TemplateFile.
            TemplateFileChanged?.Invoke(this, new EventArgs());
        }

        private void TemplateFileEditButtonClick(object sender, EventArgs e)
        {
            UpdateFileEditText(templateFileDialog, templateFileEdit);
        }

        private void JavascriptFileEditTextChanged(object sender, EventArgs e)
        {
            JavaScriptFileChanged?.Invoke(this, new EventArgs());
        }

        private void JavascriptFileEditButtonClick(object sender, EventArgs e)
        {
            UpdateFileEditText(javascriptFileDialog, javascriptFileEdit);
        }

        /// <summary>
        /// Seeds the dialog with the folder and name of the current entry, then writes the picked
        /// file back in the same style. Example: if the text resolves through RelativePathHelper
        /// and isRelativePath comes back true, the picked file is stored through GetRelativePath;
        /// with empty text the flag stays false and the full path is stored.
        /// </summary>
        private static void UpdateFileEditText(FileDialog dialog, Control buttonEdit)
        {
            var isRelativePath = false;
            if (buttonEdit.Text != "")
            {
                try
                {
                    var resolvedPath = RelativePathHelper.GetAbsolutePath(buttonEdit.Text, ref isRelativePath);
                    dialog.FileName = Path.GetFileName(resolvedPath);
                    dialog.InitialDirectory = Path.GetDirectoryName(resolvedPath);
                }
                catch (ArgumentException)
                {
                }
            }

            // Cancelling leaves the text alone; accepting sets Text, which raises the matching
            // file-changed event.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                buttonEdit.Text = isRelativePath
                    ? RelativePathHelper.GetRelativePath(dialog.FileName)
                    : dialog.FileName;
            }
        }

        /// <summary>
        /// Gets or sets the name of the PDF template file
        /// </summary>
        public string TemplateFile
        {
            get => templateFileEdit.Text;

            set => templateFileEdit.Text = value;
        }

        /// <summary>
        /// Gets or sets the name of the embedded JavaScript file
        /// </summary>
        public string JavaScriptFile
        {
            get => javascriptFileEdit.Text;

            set => javascriptFileEdit.Text = value;
        }

        /// <summary>
        /// True if the user pressed the OK button to exit the modal form
        /// </summary>
        public bool OkPressed { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether to embed the viewable image into the PDF template.
        /// </summary>
        public bool EmbedViewImages
        {
            get => includeImageDataControl.Checked;
            set => includeImageDataControl.Checked = value;
        }

        /// <summary>
        /// Gets or sets the height of the embedded viewable image.
        /// </summary>
        public int ViewImageHeight
        {
            get => (int)imageHeightControl.Value;
            // Values below 1 fall back to 400, the designer default, because the control's Minimum
            // is 1; for example, 0 becomes 400.
            set => imageHeightControl.Value = value < 1 ? 400 : value;
        }

        /// <summary>
        /// Gets or sets the width of the embedded viewable image.
        /// </summary>
        public int ViewImageWidth
        {
            get => (int)imageWidthControl.Value;
            set => imageWidthControl.Value = value < 1 ? 400 : value;
        }

        /// <summary>
        /// Gets or sets the background color of the embedded viewable image.
        /// </summary>
        public Color ViewImageBackgroundColor
        {
            get => selmevexColorPicker1.Color;
            set => selmevexColorPicker1.Color = value;
        }

        /// <summary>
        /// Gets or sets the attached filenames.
        /// </summary>
        public string[] AttachedFileNames
        {
            // Returns a new array each call, so callers cannot change the bound list through it.
            get => attachedFilenames.Select(afn => afn.Filename).ToArray();

            set
            {
                // Clear and each Add raise ListChanged, so one assignment fires
                // AttributeDataMethodChanged several times. The value must not be null, since
                // AddFiles enumerates it.
                attachedFilenames.Clear();
                AddFiles(attachedFilenames, value);
            }
        }

        /// <summary>
        /// Gets or sets the embedded filenames.
        /// </summary>
        public string[] EmbeddedFileNames
        {
            // Order is preserved; for example, the list ["Template and 3D", "a.pdf"] is returned
            // as [reserved word, "a.pdf"].
            get => embeddedFileNames.Select(efn =>
                efn.Filename == TemplateAnd3D ? ReservedWords.Pdf3DAndTemplateContentFile : efn.Filename).ToArray();

            set
            {
                embeddedFileNames.Clear();
                AddFiles(embeddedFileNames,
                    value.Select(efn => efn == ReservedWords.Pdf3DAndTemplateContentFile ? TemplateAnd3D : efn));
                // A caller that omits the reserved word still gets the placeholder, appended at
                // the end.
                if (!embeddedFileNames.Any(afn => afn.Filename == TemplateAnd3D))
                {
                    AddFiles(embeddedFileNames, new[] { TemplateAnd3D });
                }
            }
        }

        /// <summary>
        /// No duplicate check: the same file can be added more than once.
        /// </summary>
        private void AddFiles(BindingList<AttachedFilename> bindingList, IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                bindingList.Add(new AttachedFilename(file));
            }
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            // The OK button has no DialogResult, so this flag is the only record that OK was used.
            OkPressed = true;
            Close();
        }

        private void EmbedXmlCheckboxCheckedChanged(object sender, EventArgs e)
        {
            EnableDisableImageControls();
            FireAttributeDataMethodChanged();
        }

        private void IncludeImageDataControlCheckedChanged(object sender, EventArgs e)
        {
            EnableDisableImageControls();
            FireAttributeDataMethodChanged();
        }

        /// <summary>
        /// The image checkbox is usable only while XML embedding is checked; size and color also
        /// need the image checkbox. This runs only on checkbox changes, so the initial state comes
        /// from the designer, where all of them start disabled.
        /// </summary>
        private void EnableDisableImageControls()
        {
            includeImageDataControl.Enabled = embedXmlCheckbox.Checked;
            imageWidthControl.Enabled = embedXmlCheckbox.Checked && includeImageDataControl.Checked;
            imageHeightControl.Enabled = embedXmlCheckbox.Checked && includeImageDataControl.Checked;
            selmevexColorPicker1.Enabled = embedXmlCheckbox.Checked && includeImageDataControl.Checked;
        }

        private void FireAttributeDataMethodChanged()
        {
            AttributeDataMethodChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Gets or sets a value indicating whether embedded XML attribute data should be included.
        /// </summary>
        public bool EmbedXmlAttributeData
        {
            get => embedXmlCheckbox.Checked;
            set => embedXmlCheckbox.Checked = value;
        }

        /// <summary>
        /// Fires on each text change of the spin box, not only on committed values.
        /// </summary>
        private void ImageHeightControlTextChanged(object sender, EventArgs e)
        {
            FireAttributeDataMethodChanged();
        }

        private void ImageWidthControlTextChanged(object sender, EventArgs e)
        {
            FireAttributeDataMethodChanged();
        }

        private void SelmevexColorPicker1ColorChanged(object sender, EventArgs e)
        {
            FireAttributeDataMethodChanged();
        }

        private void AttachButtonClick(object sender, EventArgs e)
        {
            if (attachedFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Multiselect is on; all chosen files are appended after the existing ones.
                AddFiles(attachedFilenames, attachedFileDialog.FileNames);
            }
        }

        private void RemoveAttachmentsButtonClick(object sender, EventArgs e)
        {
            // With no row selected this does nothing.
            if (attachmentsControl.SelectedRow is AttachedFilename afn)
            {
                attachedFilenames.Remove(afn);
            }
        }

        private void EmbedButtonClick(object sender, EventArgs e)
        {
            if (embeddedFileDialog.ShowDialog() == DialogResult.OK)
            {
                AddFiles(embeddedFileNames, embeddedFileDialog.FileNames);
            }
        }

        private void RemoveEmbeddedContentButtonClick(object sender, EventArgs e)
        {
            // The placeholder row is protected here as well as in the grid's CellEdit handler.
            if (SelectedEmbeddedFile is AttachedFilename attachedFilename && attachedFilename.Filename != TemplateAnd3D)
            {
                embeddedFileNames.Remove(attachedFilename);
            }
        }

        private AttachedFilename SelectedEmbeddedFile
        {
            get => embeddedContentControl.SelectedRow as AttachedFilename;
            set => embeddedContentControl.SelectedRow = value;
        }

        private void EmbedMoveUpButtonClick(object sender, EventArgs e)
        {
            MoveEmbeddedFile(-1);
        }

        private void EmbedMoveDownButtonClick(object sender, EventArgs e)
        {
            MoveEmbeddedFile(1);
        }

        /// <summary>
        /// Offset -1 moves up and +1 moves down; a move past either end is ignored. Example with
        /// three rows and index 0 selected: up gives -1 and nothing happens; down removes row 0 and
        /// reinserts it at 1. The placeholder row can be moved like any other.
        /// </summary>
        private void MoveEmbeddedFile(int offset)
        {
            var selected = SelectedEmbeddedFile;
            if (selected == null)
            {
                return;
            }

            var index = embeddedFileNames.IndexOf(selected);
            var newIndex = index + offset;
            if (newIndex >= 0 && newIndex < embeddedFileNames.Count)
            {
                // RemoveAt and Insert each raise ListChanged, so one move fires
                // AttributeDataMethodChanged twice.
                embeddedFileNames.RemoveAt(index);
                embeddedFileNames.Insert(newIndex, selected);
                // Reselects the moved row so repeated clicks keep moving the same entry.
                SelectedEmbeddedFile = selected;
            }
        }
    }
}
