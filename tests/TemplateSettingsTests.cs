using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Configure;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Template settings as XML, and the recipe visit of the export preferences.
    /// </summary>
    public class TemplateSettingsTests
    {
        /// <summary>
        /// These keys name the template-file and attachments preferences that the visitor reports.
        /// </summary>
        private const string TemplateFileKey = "Selmevex.Core.CadAdapter.Export.Pdf.TemplateFile";
        private const string AttachmentsKey = "Selmevex.Core.CadAdapter.Export.Pdf.Attachments";
        private static readonly string EmbeddedFilesKey = SpecialImportExportOptionKeys.PdfEmbeddedFilesKey.Key;
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PdfTemplateSettings));

        [Fact]
        public void XmlRoundTripKeepsEverySetting()
        {
            // The settings include a file name with a space and the reserved placeholder among the
            // embedded names.
            var settings = new PdfTemplateSettings
            {
                TemplateFile = "template.pdf",
                JavaScriptFile = "data.js",
                EmbedXmlAttributeData = true,
                EmbedViewImages = true,
                ViewImageWidth = 640,
                ViewImageHeight = 480,
                ViewImageBackgroundColor = Color.FromArgb(255, 10, 20, 30),
                AttachedFileNames = new[] { "a.pdf", "b c.txt" },
                EmbeddedFileNames = new[] { "cover.pdf", ReservedWords.Pdf3DAndTemplateContentFile }
            };
            var xml = new StringWriter();
            Serializer.Serialize(xml, settings);

            var read = (PdfTemplateSettings)Serializer.Deserialize(new StringReader(xml.ToString()));

            Assert.Equal("template.pdf", read.TemplateFile);
            Assert.Equal("data.js", read.JavaScriptFile);
            Assert.True(read.EmbedXmlAttributeData);
            Assert.True(read.EmbedViewImages);
            Assert.Equal(640, read.ViewImageWidth);
            Assert.Equal(480, read.ViewImageHeight);
            // Colours are compared as ARGB because Color equality also compares name and state.
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), read.ViewImageBackgroundColor.ToArgb());
            Assert.Equal(settings.AttachedFileNames, read.AttachedFileNames);
            Assert.Equal(settings.EmbeddedFileNames, read.EmbeddedFileNames);

            // The settings must also round-trip as elements of an array.
            var listSerializer = new XmlSerializer(typeof(PdfTemplateSettings[]));
            var list = new StringWriter();
            listSerializer.Serialize(list, new[] { settings, new PdfTemplateSettings { TemplateFile = "next.pdf" } });
            var readList = (PdfTemplateSettings[])listSerializer.Deserialize(new StringReader(list.ToString()));
            Assert.Equal(new[] { "template.pdf", "next.pdf" }, readList.Select(s => s.TemplateFile));
        }

        [Fact]
        public void XmlWithoutJavaScriptFileIsRefused()
        {
            // The Bindings element has no JavaScript file, so deserialization must fail.
            var xml = "<PdfTemplateSettings><TemplateFile>template.pdf</TemplateFile><Bindings EmbedXml=\"True\" /></PdfTemplateSettings>";

            var ex = Record.Exception(() => Serializer.Deserialize(new StringReader(xml)));

            // XmlSerializer wraps the exception it throws while reading, so the base exception is
            // the one checked.
            Assert.IsType<ApplicationException>(ex.GetBaseException());
            Assert.Equal("Unable to find Pdf JavaScript file in template settings.", ex.GetBaseException().Message);
        }

        [Fact]
        public void RecipeVisitSeesAndSetsTheFilePreferences()
        {
            // The attachment must exist, since missing attachments are refused.
            var attachment = Path.GetTempFileName();
            var preferences = new PdfExportPreferences
            {
                TemplateSettings = new PdfTemplateSettings { TemplateFile = "old.pdf" },
                DocumentProperties = new NameValuePairs { new NameValuePair { Name = "Drawing", Value = "drawing.pdf" } }
            };
            var visitor = new SettingVisitor(new Dictionary<string, object>
            {
                [TemplateFileKey] = "new.pdf",
                [AttachmentsKey] = new[] { attachment },
                [EmbeddedFilesKey] = new[] { "cover.pdf", ReservedWords.Pdf3DAndTemplateContentFile },
                [PdfExportPreferences.DocumentPropertiesKey] = "drawing2.pdf"
            });

            preferences.AcceptVisitor(new ActionInfo("Export"), FormatIds.PdfFileFormat, visitor);

            // The visitor first sees the current values: no attachments, the default embedded list
            // holding only the placeholder, and the document property value.
            Assert.Equal(new[]
            {
                TemplateFileKey + "=old.pdf",
                AttachmentsKey + "=",
                EmbeddedFilesKey + "=" + ReservedWords.Pdf3DAndTemplateContentFile,
                PdfExportPreferences.DocumentPropertiesKey + "=drawing.pdf"
            }, visitor.Seen);
            Assert.Equal("new.pdf", preferences.TemplateSettings.TemplateFile);
            Assert.Equal(new[] { attachment }, preferences.TemplateSettings.AttachedFileNames);
            Assert.Equal(new[] { "cover.pdf", ReservedWords.Pdf3DAndTemplateContentFile }, preferences.TemplateSettings.EmbeddedFileNames);
            // The document properties key sets the value of the existing "Drawing" property.
            Assert.Equal("drawing2.pdf", preferences.DocumentProperties[0].Value);
            File.Delete(attachment);
        }

        [Fact]
        public void RecipeVisitRefusesEmbeddedFilesWithoutPlaceholderAndMissingAttachments()
        {
            var preferences = new PdfExportPreferences();
            var action = new ActionInfo("Export");

            var embedded = Assert.Throws<Exception>(() => preferences.AcceptVisitor(action, FormatIds.PdfFileFormat,
                new SettingVisitor(new Dictionary<string, object> { [EmbeddedFilesKey] = new[] { "cover.pdf" } })));
            Assert.Equal("Cannot set PDF embedded files for action Export because the placeholder for the templated content ('<Pdf3DAndTemplateContent>') is missing.", embedded.Message);

            // A new GUID name gives a path that does not exist.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            Assert.Throws<FileNotFoundException>(() => preferences.AcceptVisitor(action, FormatIds.PdfFileFormat,
                new SettingVisitor(new Dictionary<string, object> { [AttachmentsKey] = new[] { missing } })));
            // The refused attachment leaves the list empty rather than partly set.
            Assert.Empty(preferences.TemplateSettings.AttachedFileNames);
        }

        /// <summary>
        /// Notes each preference it sees and sets those it has a new value for.
        /// </summary>
        private class SettingVisitor : IRecipeVisitor
        {
            private readonly Dictionary<string, object> newValues;

            public SettingVisitor(Dictionary<string, object> newValues)
            {
                this.newValues = newValues;
            }

            public List<string> Seen { get; } = new List<string>();

            public void VisitFilenamePreference(ActionInfo owningActionInfo, FormatId formatId, PreferenceKeyAttribute key, string filename, Action<string> setFilename)
            {
                Seen.Add(key.Key + "=" + filename);
                if (newValues.TryGetValue(key.Key, out var value))
                {
                    // Only keys with a new value are set; the others are just recorded.
                    setFilename((string)value);
                }
            }

            public void VisitArrayOfFilenamesPreference(ActionInfo owningActionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> filenames, Action<IEnumerable<string>> setFilenames)
            {
                // The file names are joined with "|", so an empty list is recorded as "key=".
                Seen.Add(key.Key + "=" + string.Join("|", filenames));
                if (newValues.TryGetValue(key.Key, out var value))
                {
                    setFilenames((IEnumerable<string>)value);
                }
            }
        }
    }
}
