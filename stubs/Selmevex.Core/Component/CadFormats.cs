// Stand-in for the Selmevex Core host's pieces of the CAD format framework that live in the formats
// namespace (host program, not part of this repository): the format base class, the native PDF library,
// the PRC options and shelved PRC data, caps and document helpers.

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// The base of the host's file formats: preferences, named options, licensed reading and writing.
    /// </summary>
    public abstract class CadFileFormat
    {
        private ICoreApplicationSettings importPreferences;
        private ICoreApplicationSettings exportPreferences;

        /// <summary>
        /// The options last given to SetNamedOptions.
        /// </summary>
        protected ListDictionary namedOptions = new ListDictionary();

        public abstract FormatId Id { get; }

        /// <summary>
        /// Gets the licence bit for reading.
        /// </summary>
        public abstract int ReadBit { get; }

        /// <summary>
        /// Gets the licence bit for writing.
        /// </summary>
        public abstract int WriteBit { get; }

        public virtual bool ReadLicensed => CoreLicenseManager.AreBitsEnabled(ReadBit);

        public virtual bool WriteLicensed => CoreLicenseManager.AreBitsEnabled(WriteBit);

        /// <summary>
        /// Gets the import preferences, created on first use.
        /// </summary>
        public ICoreApplicationSettings ImportPreferences => importPreferences ??= CreateImportPreferences();

        /// <summary>
        /// Gets the export preferences, created on first use.
        /// </summary>
        public ICoreApplicationSettings ExportPreferences => exportPreferences ??= CreateExportPreferences();

        public abstract string GetPopularName();

        public virtual string[] GetImportSupportedFileExtensions() => new string[0];

        public virtual string[] GetExportSupportedFileExtensions() => new string[0];

        public virtual uint GetFormatGroupType() => 0u;

        public virtual bool CanHandlePartBodies() => false;

        public virtual ExportOptions GetExportOptions() => null;

        public virtual ImportOptions GetImportOptions() => null;

        protected virtual ICoreApplicationSettings CreateImportPreferences() => null;

        protected virtual ICoreApplicationSettings CreateExportPreferences() => null;

        /// <summary>
        /// Keeps the named options for the next read or write.
        /// </summary>
        public virtual IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            namedOptions = optionSettings ?? new ListDictionary();
            return new CoreOutputArgs { Success = true };
        }

        /// <summary>
        /// Reads a file into the document; the format checks its licence itself.
        /// </summary>
        public IOutputArgs ReadDocument(string inFileName, ICadDocument cadDocument, int importActionId, ProgressTracker progressTracker)
        {
            return OnReadDocument(inFileName, cadDocument, importActionId, ImportPreferences, progressTracker);
        }

        /// <summary>
        /// Writes the document to a file when writing is licensed.
        /// </summary>
        public virtual IOutputArgs WriteDocument(string fileName, ICadDocument cadDocument, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            if (!WriteLicensed)
            {
                return new CoreOutputArgs { ErrorMessage = $"Required license to write {GetPopularName()} files could not be obtained." };
            }
            PreferenceOptionMapper.SetPreferencesFromOptions(namedOptions, ExportPreferences);
            return OnWriteDocument(fileName, cadDocument, ExportPreferences, exportActionId, progressTracker, out documentId);
        }

        public IOutputArgs WriteDocument(string fileName, ICadDocument cadDocument, int exportActionId, ProgressTracker progressTracker)
        {
            return WriteDocument(fileName, cadDocument, exportActionId, progressTracker, out _);
        }

        protected virtual IOutputArgs OnReadDocument(string inFileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
        {
            return new CoreOutputArgs { ErrorMessage = $"{GetPopularName()} files cannot be read." };
        }

        protected virtual IOutputArgs OnWriteDocument(string fileName, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            return new CoreOutputArgs { ErrorMessage = $"{GetPopularName()} files cannot be written." };
        }

        /// <summary>
        /// Reads a file of the CAD kernel into the document.
        /// </summary>
        protected IOutputArgs ReadHoopsFile(string fileName, EInteropFormats format, ICadDocument cadDocument, int importActionId)
        {
            try
            {
                // The override colours of the file's part occurrences are shelved for the caller to apply.
                cadDocument.ShelveTemporaryData(((CadDocument)cadDocument).Read(fileName));
                return new CoreOutputArgs { Success = true };
            }
            catch (Exception exception)
            {
                cadDocument.ShelveTemporaryData(null);
                return new CoreOutputArgs { ErrorMessage = $"Cannot read {fileName}: {exception.Message}" };
            }
        }
    }

    /// <summary>
    /// Preferences of formats read through the CAD kernel's tessellation.
    /// </summary>
    public class CadFileFormatNonParasolidPreferencesWithHoopsTessellation : CoreApplicationSettings
    {
    }

    /// <summary>
    /// Options of a PRC export.
    /// </summary>
    public class PrcExportOptions : ExportOptions
    {
        public bool CompressMesh { get; set; }
        public bool SoftwareStippling { get; set; }
        public bool GeneratePrcToEmbedInPdf { get; set; }
        public bool IncludeGdtToFaceAssociation { get; set; }
        public bool OptimizeGdtAssociationsForReader11 { get; set; }
        public bool ShowGdtInFront { get; set; }
        public ReducedPointFont DesiredPointFontOnExport { get; set; }
        public Color4f PmiColorOverride { get; set; }
        public EGdtFillStyle GdtFillStyle { get; set; }
    }

    /// <summary>
    /// Options of a PRC import.
    /// </summary>
    public class PrcImportOptions : ImportOptions
    {
    }

    /// <summary>
    /// How an entity's PRC names are looked up.
    /// </summary>
    public enum GuidLookupType
    {
        Normal
    }

    /// <summary>
    /// The names a PRC export gave the document's entities.
    /// </summary>
    public class PrcGuidNameMap
    {
        private readonly Dictionary<int, List<string>> names;

        internal PrcGuidNameMap(Dictionary<int, List<string>> names)
        {
            this.names = names;
        }

        /// <summary>
        /// Gets the names of the PRC nodes written for the entity: an occurrence's path of names from the root,
        /// else the entity's name.
        /// </summary>
        public List<string> LookupEntityGuidName(ICadEntity entity, GuidLookupType lookupType)
        {
            return names.TryGetValue(entity.Id, out var entityNames) ? new List<string>(entityNames) : new List<string> { entity.Name };
        }
    }

    /// <summary>
    /// What a PRC export shelves on the document for the PDF writer.
    /// </summary>
    public class PrcShelveData
    {
        public PrcGuidNameMap GuidNameMap { get; set; }

        public IDictionary<CoreEntityId, int> FaceToIndexMap { get; set; }

        public IDictionary<CoreEntityId, Color4f> FaceToColorMap { get; set; }
    }

    /// <summary>
    /// Kinds of PDF templates.
    /// </summary>
    public enum ETemplateTypes
    {
        AcroForm,
        Form
    }

    /// <summary>
    /// What the PDF library needs to fill a template.
    /// </summary>
    public interface IPdfAcroTemplateData
    {
        int SelmevexCoreDataJavascriptIndex { get; set; }
        ETemplateTypes TemplateType { get; set; }
        int ImageWidth { get; set; }
        int ImageHeight { get; set; }
        Color ImageBackground { get; set; }
        IViewImageGenerator ViewImageGenerator { get; set; }
    }

    /// <summary>
    /// A custom document property of a PDF.
    /// </summary>
    public class PdfProperty
    {
        public PdfProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    /// <summary>
    /// Adds cross-section caps to a document's views.
    /// </summary>
    public class CapTool : ICapTool
    {
        public CapTool(bool lightWeight, bool keepCaps)
        {
        }

        /// <summary>
        /// Caps are cut where a view has clipping planes.
        /// </summary>
        public bool DocumentContainsCaps(ICadDocument cadDocument)
        {
            return cadDocument.GetProduct().Views.Any(v => v.ClippingPlanes.Any());
        }

        /// <summary>
        /// Adds caps to the views that clip; the model file's views do not clip, so there are none to add.
        /// </summary>
        public void AddLightWeightViewCaps(ICadDocument cadDocument, Color capColor, bool useOccurrenceColors, bool compress, ProgressTracker progressTracker)
        {
        }

        /// <summary>
        /// Deletes the caps added for an export; none were added.
        /// </summary>
        public void DeleteTemporaryLightWeightViewCaps(ICadDocument cadDocument)
        {
        }
    }

    /// <summary>
    /// Document helpers of the formats.
    /// </summary>
    public static class FormatHelpers
    {
        /// <summary>
        /// Gives a document whose collapsed assemblies are merged; the model file marks none, so it is the document itself.
        /// </summary>
        public static ICadDocument CopyAndCollapseAssemblies(ICadDocument cadDocument)
        {
            return cadDocument;
        }
    }

    /// <summary>
    /// The host's command-line wrapper.
    /// </summary>
    public static class CoreWrapperCommandLine
    {
        /// <summary>
        /// True when the caller is an authorized wrapper; never here.
        /// </summary>
        public static bool IsAuthorizedCaller() => false;
    }

    /// <summary>
    /// Edits document properties in a property grid.
    /// </summary>
    public class DocumentPropertiesEditor : UITypeEditor
    {
        /// <summary>
        /// The editor opens a modal window.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// Opens a modal grid of names and values; OK gives the edited pairs, Cancel the old value.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // An unbound grid: Mono's grid fails to add rows to a bound list.
            var grid = new System.Windows.Forms.DataGridView { Dock = System.Windows.Forms.DockStyle.Fill };
            grid.Columns.Add("Name", "Name");
            grid.Columns.Add("Value", "Value");
            foreach (var pair in (IEnumerable<Framework.Configure.NameValuePair>)value ?? new Framework.Configure.NameValuePair[0])
            {
                grid.Rows.Add(pair.Name, pair.Value);
            }

            using (var form = new System.Windows.Forms.Form { Text = "Document Properties", Width = 400, Height = 300, StartPosition = System.Windows.Forms.FormStartPosition.CenterParent })
            {
                var ok = new System.Windows.Forms.Button { Text = "OK", DialogResult = System.Windows.Forms.DialogResult.OK, Dock = System.Windows.Forms.DockStyle.Right };
                var cancel = new System.Windows.Forms.Button { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel, Dock = System.Windows.Forms.DockStyle.Right };
                var buttons = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 28 };
                buttons.Controls.AddRange(new System.Windows.Forms.Control[] { ok, cancel });
                form.Controls.Add(grid);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return value;
                }

                var result = new Framework.Configure.NameValuePairs();
                foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows)
                {
                    var name = row.Cells[0].Value as string;
                    if (!row.IsNewRow && !string.IsNullOrEmpty(name))
                    {
                        result.Add(new Framework.Configure.NameValuePair { Name = name, Value = row.Cells[1].Value as string });
                    }
                }
                return result;
            }
        }
    }
}

namespace Selmevex.Core.Component.Cad.Implementation.FormatUtility
{
    /// <summary>
    /// Adds cross-section caps to a document's views.
    /// </summary>
    public interface ICapTool
    {
        bool DocumentContainsCaps(ICadDocument cadDocument);
        void AddLightWeightViewCaps(ICadDocument cadDocument, Color capColor, bool useOccurrenceColors, bool compress, ProgressTracker progressTracker);
        void DeleteTemporaryLightWeightViewCaps(ICadDocument cadDocument);
    }
}

namespace Selmevex.Core.Framework.Attributes
{
    using System.Collections.Generic;
    using Selmevex.Core.Component.Cad.Implementation.Formats;

    /// <summary>
    /// A format that reads and writes document properties.
    /// </summary>
    public interface IDocumentPropertiesManipulator
    {
        bool AddOrUpdateProperty(string filename, PdfProperty property);
        List<PdfProperty> GetProperties(string filename);
    }
}

namespace Selmevex.Core.Component.Cad.Prc
{
    using Selmevex.Core.Component.Cad.Implementation.Formats;
    using Selmevex.Core.Framework.TranslationLogging;

    /// <summary>
    /// The CAD kernel's PRC model session.
    /// </summary>
    public class CPrcModel
    {
        public void StartUp()
        {
        }

        public void ShutDown()
        {
        }
    }

    /// <summary>
    /// The CAD kernel's PRC writer.
    /// </summary>
    public class CPrcExport
    {
        /// <summary>
        /// Writes the document's model file and shelves on the document the names, face indices and face colours it wrote.
        /// </summary>
        public IOutputArgs CreatePrcFile(ICadDocument cadDocument, string fileName, ExportOptions exportOptions, bool writeNamedViewpoints,
            ProgressTracker progressTracker, TranslationLogger logger)
        {
            var document = (CadDocument)cadDocument;
            ModelFile.Write(document, fileName, writeNamedViewpoints);
            var faces = document.Parts.SelectMany(p => p.Body.Faces.Select((face, index) => (id: new CoreEntityId(EntityType.Face, face.FacePid, p.Id), face, index))).ToArray();
            cadDocument.ShelveTemporaryData(new PrcShelveData
            {
                GuidNameMap = new PrcGuidNameMap(document.Occurrences.OfType<CadComponentOccurrence>()
                    .ToDictionary(o => o.Id, o => new List<string> { string.Join("/", o.Breadcrumb) })),
                FaceToIndexMap = faces.ToDictionary(f => f.id, f => f.index),
                FaceToColorMap = faces.ToDictionary(f => f.id, f => f.face.ShownColor)
            });
            return new CoreOutputArgs { Success = true };
        }
    }
}
