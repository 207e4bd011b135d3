/*
 * Holds the PDF template options of an export format and moves them through three channels. The
 * copy constructor clones the values and arrays. AcceptVisitor hands a recipe visitor each file
 * preference together with a setter callback. IXmlSerializable writes TemplateFile and
 * JavaScriptFile elements followed by one Bindings element that carries every other value as
 * attributes, and ReadXml expects exactly that element order. Each file list is stored in a single
 * attribute, joined with a "|?|" marker by FormatFiles and split apart again by ParseFiles.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Model for Pdf templates.
    /// </summary>
    public class PdfTemplateSettings : IPdfTemplateSettings, IXmlSerializable
    {
        #region Properties

        /// <summary>
        /// Starts as an empty array rather than null, which lets the copy constructor and WriteXml
        /// enumerate it without a check.
        /// </summary>
        public string[] AttachedFileNames { get; set; } = new string[0];

        /// <summary>
        /// Starts with the reserved placeholder for the templated content, which is the same entry
        /// the embedded-files setter in AcceptVisitor demands whenever the list is non-empty.
        /// </summary>
        public string[] EmbeddedFileNames { get; set; } = new[] { ReservedWords.Pdf3DAndTemplateContentFile };

        #endregion

        #region Constructors

        /// <summary>
        /// XmlSerializer needs this constructor to create the instance before it calls ReadXml;
        /// every value starts at its default.
        /// </summary>
        public PdfTemplateSettings()
        { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public PdfTemplateSettings(PdfTemplateSettings settings)
        {
            TemplateFile = settings.TemplateFile;
            JavaScriptFile = settings.JavaScriptFile;
            EmbedXmlAttributeData = settings.EmbedXmlAttributeData;
            EmbedViewImages = settings.EmbedViewImages;
            ViewImageWidth = settings.ViewImageWidth;
            ViewImageHeight = settings.ViewImageHeight;
            viewImageBackgroundColor = settings.viewImageBackgroundColor;
            // ToArray gives the copy its own arrays, so replacing elements in one instance's lists
            // leaves the other's alone; the remaining members are strings, value types or a Color
            // struct.
            AttachedFileNames = settings.AttachedFileNames.ToArray();
            EmbeddedFileNames = settings.EmbeddedFileNames.ToArray();
        }

        /// <summary>
        /// Reports only the three file preferences to the visitor, each with its current value and
        /// a callback the visitor calls to store a new one; the flags, sizes and colour are not
        /// visited.
        /// </summary>
        public void AcceptVisitor(ActionInfo owningActionInfo, FormatId owningFormatId, IRecipeVisitor visitor)
        {
            visitor.VisitFilenamePreference(owningActionInfo, owningFormatId,
                new PreferenceKeyAttribute(
                    "Selmevex.Core.CadAdapter.Export.Pdf.TemplateFile"),
                TemplateFile, newFilename =>
                {
                    TemplateFile = newFilename;
                });

            // A new attachment list is rebuilt through FileAttachments with checkFileExists set,
            // and that object's Files collection becomes the stored array.
            visitor.VisitArrayOfFilenamesPreference(owningActionInfo, owningFormatId,
                new PreferenceKeyAttribute("Selmevex.Core.CadAdapter.Export.Pdf.Attachments"),
                AttachedFileNames, 
                newFilenames => AttachedFileNames = new FileAttachments(newFilenames, checkFileExists: true).Files.ToArray());

            visitor.VisitArrayOfFilenamesPreference(owningActionInfo, owningFormatId,
                SpecialImportExportOptionKeys.PdfEmbeddedFilesKey,
                EmbeddedFileNames,
                newFilenames =>
                {
                    string[] fileNames = newFilenames.ToArray();
                    // An empty list is accepted as is, but a non-empty one must keep the
                    // placeholder: {"notes.txt"} throws and leaves EmbeddedFileNames unchanged,
                    // while {placeholder, "notes.txt"} is stored.
                    if (fileNames.Length > 0)
                    {
                        if (!fileNames.Contains(ReservedWords.Pdf3DAndTemplateContentFile))
                        {
                            throw new Exception($"Cannot set PDF embedded files for action {owningActionInfo} because the placeholder for the templated content ('{ReservedWords.Pdf3DAndTemplateContentFile}') is missing.");
                        }
                    }

                    EmbeddedFileNames = fileNames;
                });
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets or sets the template file path.
        /// </summary>
        public string TemplateFile { get; set; }

        /// <summary>
        /// Gets or sets the JavaScript file path.
        /// </summary>
        public string JavaScriptFile { get; set; }

        /// <summary>
        /// Gets or sets whether the Xml should be embedded.
        /// </summary>
        public bool EmbedXmlAttributeData { get; set; }

        /// <summary>
        /// Gets or sets whether view images should be embedded.
        /// </summary>
        public bool EmbedViewImages { get; set; }

        /// <summary>
        /// Gets or sets width of embedded view images.
        /// </summary>
        public int ViewImageWidth { get; set; }

        /// <summary>
        /// Gets or sets height of embedded view images.
        /// </summary>
        public int ViewImageHeight { get; set; }

        /// <summary>
        /// Backing field with White as its default; ReadXml and the copy constructor write the
        /// field directly rather than the property.
        /// </summary>
        private Color viewImageBackgroundColor = Color.White;
        /// <summary>
        /// Gets or sets the background color of the embedded view images.
        /// </summary>
        public Color ViewImageBackgroundColor { get => viewImageBackgroundColor; set => viewImageBackgroundColor = value; }

        /// <summary>
        /// Gets the template file string representation for this instance.
        /// </summary>
        public override string ToString() => TemplateFile;

        #endregion

        #region IXmlSerializable

        /// <summary>
        /// Gets the Xml schema.
        /// </summary>
        public XmlSchema GetSchema() => null;

        /// <summary>
        /// Reads the instance from a xml reader.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // The reader starts on the wrapping element and this moves it into the TemplateFile
            // child; each ReadElementContentAsString leaves the reader on the next sibling, which
            // is why reader.Name is tested right after each read.
            reader.ReadToDescendant("TemplateFile");
            TemplateFile = reader.ReadElementContentAsString();
            // JavaScriptFile must directly follow TemplateFile; any other element or order aborts
            // the read with an ApplicationException.
            if (reader.Name != "JavaScriptFile")
            {
                throw new ApplicationException("Unable to find Pdf JavaScript file in template settings.");
            }
            JavaScriptFile = reader.ReadElementContentAsString();

            // Read additional Attribute data values if they exist

            if (reader.Name == "Bindings")
            {
                // Moves onto an attribute of Bindings; GetAttribute still looks names up on the
                // owning element, and MoveToElement below returns to that element before it is
                // skipped.
                reader.MoveToFirstAttribute();

                string embedXml = reader.GetAttribute("EmbedXml");
                // A missing EmbedXml or EmbedViewImages attribute means false, whereas a missing
                // size or colour attribute keeps whatever value this instance already held.
                EmbedXmlAttributeData = embedXml != null ? bool.Parse(embedXml) : false;

                var embedViewImages = reader.GetAttribute("EmbedViewImages");
                EmbedViewImages = embedViewImages != null ? bool.Parse(embedViewImages) : false;

                var viewImageHeight = reader.GetAttribute("ViewImageHeight");
                if (viewImageHeight != null)
                {
                    ViewImageHeight = int.Parse(viewImageHeight, CultureInfo.InvariantCulture);
                }

                var viewImageWidth = reader.GetAttribute("ViewImageWidth");
                if (viewImageWidth != null)
                {
                    ViewImageWidth = int.Parse(viewImageWidth, CultureInfo.InvariantCulture);
                }

                var viewImageBackgroundColor = reader.GetAttribute("ViewImageBackgroundColor");
                if (viewImageBackgroundColor != null)
                {
                    // The colour is stored as its signed 32-bit ARGB value, so opaque white is
                    // written as -1 and FromArgb turns -1 back into opaque white.
                    this.viewImageBackgroundColor = Color.FromArgb(int.Parse(viewImageBackgroundColor, CultureInfo.InvariantCulture));
                }

                // A missing list attribute yields an empty array, so XML without EmbeddedFiles
                // also clears the default placeholder.
                AttachedFileNames = ParseFiles(reader.GetAttribute("AttachedFiles"));
                EmbeddedFileNames = ParseFiles(reader.GetAttribute("EmbeddedFiles"));

                reader.MoveToElement();
                // Skip consumes the whole Bindings element, leaving the reader on the wrapper's
                // end tag; without a Bindings element, the reader must already be on that end tag
                // after JavaScriptFile, or ReadEndElement throws.
                reader.Skip();
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the xml representation of this instance to a xml writer.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // Always writes both path elements and a complete Bindings element, so the fallbacks
            // in ReadXml only apply to XML that lacks them; a null path is written as an empty
            // element and reads back as an empty string.
            writer.WriteElementString("TemplateFile", TemplateFile);
            writer.WriteElementString("JavaScriptFile", JavaScriptFile);
            writer.WriteStartElement("Bindings");
            // Booleans are written as True or False, which bool.Parse reads back regardless of
            // case.
            writer.WriteAttributeString("EmbedXml", EmbedXmlAttributeData.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("EmbedViewImages", EmbedViewImages.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("ViewImageHeight", ViewImageHeight.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("ViewImageWidth", ViewImageWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("ViewImageBackgroundColor", viewImageBackgroundColor.ToArgb().ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("AttachedFiles", FormatFiles(AttachedFileNames));
            writer.WriteAttributeString("EmbeddedFiles", FormatFiles(EmbeddedFileNames));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Appends the marker after every name, so {"a.pdf", "b.txt"} becomes "a.pdf|?|b.txt|?|"
        /// and an empty list becomes an empty string.
        /// </summary>
        private static string FormatFiles(System.Collections.Generic.IEnumerable<string> files)
        {
            var result = "";
            foreach (string file in files)
            {
                result += String.Format(CultureInfo.InvariantCulture, "{0}|?|", file);
            }
            return result;
        }

        /// <summary>
        /// Reverses FormatFiles: null or empty input gives an empty array, and RemoveEmptyEntries
        /// drops the empty piece after the trailing marker, so "a.pdf|?|b.txt|?|" yields exactly
        /// two names; empty names do not survive a round trip.
        /// </summary>
        private static string[] ParseFiles(string encodedFilenames)
        {
            if (String.IsNullOrEmpty(encodedFilenames))
            {
                return new string[0];
            }

            return encodedFilenames.Split(new[] { "|?|" }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion
    }
}
