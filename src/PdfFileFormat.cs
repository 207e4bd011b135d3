/*
 * Reads and writes 3D PDF documents by way of an intermediate PRC file. Reading extracts the
 * embedded 3D data to a temporary .prc file, loads it with ReadHoopsFile, applies any occurrence
 * color map left on the document, and then deletes the file. Writing starts in WriteDocument,
 * which can add view caps and collapse assemblies. OnWriteDocument then checks the extension, and
 * WritePdfDocument resolves the template and JavaScript settings and writes geometry to a
 * temporary PRC file. It also builds optional XML report and XFA dataset text, embeds it all
 * through PdfInProcess, and adds document properties. Reading and writing each check a licence
 * flag first, and temporary files are removed in finally blocks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Xml;
using System.Xml.Schema;

using Selmevex.Core.Component.Cad.Implementation.FormatUtility;

using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework;
using Kernel = Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Assembly;
using Selmevex.Core.Framework.Attributes;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using System.Linq;


namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class PdfFileFormat : PdfFormat, IDocumentPropertiesManipulator
    {
        //------------------------------------------------ public member functions

        public override FormatId Id { get { return FormatIds.PdfFileFormat; } }

       public override uint GetFormatGroupType()
        {
            return 88u;
        }

        protected override IOutputArgs OnReadDocument( string inFileName, ICadDocument cadDocument,
                                int importActionId, ICoreApplicationSettings importPreferences,
                                ProgressTracker progressTracker)
        {
            // Reading is refused before any file is touched when the read licence is unavailable;
            // the caller gets a failed result with a message instead of an exception.
            if (!ReadLicensed)
            {
                return new CoreOutputArgs { Success = false, ErrorMessage = "Required license to read PDF files could not be obtained." };
            }
            return ReadPdfDocument(inFileName, cadDocument, importActionId);
        }

        private IOutputArgs ReadPdfDocument(string pdfFile, ICadDocument cadDocument, int importActionId)
        {
            // GetTempFileName creates an empty file with a unique name. That name plus ".prc" is
            // reserved by deleting any file already at that path, because File.Move throws if the
            // destination exists, and then moving the empty file there. For example, "tmp1A.tmp"
            // becomes "tmp1A.tmp.prc".
            string tempFileName = Path.GetTempFileName();
            string tempPrcFileName = tempFileName + ".prc";

            File.Delete(tempPrcFileName);
            File.Move(tempFileName, tempPrcFileName);

            IOutputArgs outputArgs;
            try
            {
                // The embedded 3D data is dumped into the reserved .prc path, overwriting the
                // empty placeholder; only on success is the PRC read into the document.
                outputArgs = CPdfLibrary.DumpEmbedded3dFiles(pdfFile, tempPrcFileName, "");

                if (outputArgs.Success)
                {
                    outputArgs = ReadHoopsFile(tempPrcFileName, Selmevex.Core.Framework.Kernel.EInteropFormats.ePrcFormat, cadDocument, importActionId);                
                    // The shelved data is cast to a color map; a null result skips the override
                    // step. This runs after ReadHoopsFile whatever that call returned, since only
                    // the dump result is checked.
                    Dictionary<CadDocBreadCrumbPath, Color4f> colors = (Dictionary<CadDocBreadCrumbPath, Color4f>)cadDocument.UnshelveTemporaryData();

                    if (colors != null)
                    {
                        cadDocument.GetProduct().ApplyOccurrenceOverrideColorMap(colors);
                    }
                }
            }
            finally
            {
                // The temporary PRC file is deleted even when dumping or reading throws, so no
                // .prc file is left in the temp folder.
                File.Delete(tempPrcFileName);
            }
            return outputArgs;
        }


        public override IOutputArgs WriteDocument(string fileName, ICadDocument originalCadDocument, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            ICoreApplicationSettings preferences = this.ExportPreferences;

            // Named options are copied into the export preferences before any of them is read
            // below, so the cap, color and compression settings reflect the current options.
            PreferenceOptionMapper.SetPreferencesFromOptions(namedOptions, preferences);
            ICadDocument modifiedCadDocument;
            ICapTool capTool = new CapTool(true, false);

            // Caps are added only when the preference asks for them and the document actually
            // contains caps. The casts below throw if ExportPreferences is not a
            // PdfExportPreferences.
            bool shouldAddCaps = ((PdfExportPreferences)preferences).GenerateCrossSectionCaps && capTool.DocumentContainsCaps(originalCadDocument);
            var capColor = ((PdfExportPreferences)preferences).CrossSectionCapColor;
            var occurrenceColors = ((PdfExportPreferences)preferences).UsePartOccurrenceColor;
            var compressClippingPlaneCaps = ((PdfExportPreferences)preferences).CompressClippingPlaneCaps;
            bool needToCollapse = originalCadDocument.GetProduct().HasCollapsedAssemblies;

            // One progress item is always counted for the write itself, plus one each for caps and
            // collapsing. For example, with both enabled Init receives 3, and FinishedItem is
            // called three times.
            int numActions = 1;
            if (shouldAddCaps) numActions++;
            if (needToCollapse) numActions++;

            progressTracker.Init(numActions);

            modifiedCadDocument = originalCadDocument;

            if (shouldAddCaps)
            {
                progressTracker.SetStatus("Adding lightweight view caps...");
                capTool.AddLightWeightViewCaps(modifiedCadDocument, capColor, occurrenceColors, compressClippingPlaneCaps, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }

            if (needToCollapse)
            {
                progressTracker.SetStatus("Collapsing assemblies...");
                // From here on the document returned by the collapse helper is the one passed to
                // the writer. Caps are still cleaned from originalCadDocument at the end.
                modifiedCadDocument = FormatHelpers.CopyAndCollapseAssemblies(modifiedCadDocument);
                progressTracker.FinishedItem();
            }

            modifiedCadDocument.GetProduct().PreserveOccurrenceAttributesIfNeeded();


            progressTracker.SetStatus("Writing " + fileName);
            var outputArgs = OnWriteDocument(fileName, modifiedCadDocument, preferences, exportActionId, progressTracker.CreateSubtracker(), out documentId);

            // Temporary view caps are removed from the original document after writing, whether or
            // not caps were added in this call.
            capTool.DeleteTemporaryLightWeightViewCaps(originalCadDocument);
            progressTracker.FinishedItem();

            return outputArgs;
        }

        protected override IOutputArgs OnWriteDocument(string filename, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            IOutputArgs outputArgs;

            // The extension check ignores case, so ".PDF" is accepted. Any other extension returns
            // a failure without writing anything.
            if(filename.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    outputArgs = WritePdfDocument(filename, cadDocument, exportPreferences, progressTracker, exportActionId);
                }
                catch(Exception ex)
                {
                    // Exceptions from the PDF pipeline become a failed result carrying the
                    // exception message, so callers of OnWriteDocument see errors only through the
                    // returned arguments.
                    outputArgs = new CoreOutputArgs { Success = false, ErrorMessage = ex.Message };
                }
            }
            else
            {
                return new CoreOutputArgs { Success = false, ErrorMessage = "Unsupported file extension:  " + filename };
            }
            return outputArgs;
        }

        private IOutputArgs WritePdfDocument(string pdfFilename, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, ProgressTracker progressTracker, int exportActionId)
        {
            // Two progress items are used here: the first finishes after the geometry step and the
            // second after the temporary files are cleaned up.
            progressTracker.Init(2);
            progressTracker.SetStatus("Exporting PDF '" + pdfFilename + "'");

            // outputArgs starts successful. Each step merges its own result into it, and later
            // steps run only while Success stays true.
            IOutputArgs outputArgs = new CoreOutputArgs { Success = true };
            PdfExportPreferences exportOptions = (PdfExportPreferences)exportPreferences;

            string javascriptFilename = "";
            string temporaryPrcFilename = null;

            string templateFilename = null;
            string processedTemplateFileName = null;
            string xfaDataSets = "";
            string trackingId = null;

            try
            {
                if (exportOptions.TemplateSettings != null)
                {
                    if (!String.IsNullOrEmpty(exportOptions.TemplateSettings.JavaScriptFile))
                    {
                        javascriptFilename = exportOptions.TemplateSettings.JavaScriptFile;

                        // A configured JavaScript or template file that does not exist ends the
                        // export at once with a message naming the missing file.
                        if (!File.Exists(javascriptFilename))
                            return new CoreOutputArgs { ErrorMessage = "Cannot find JavaScript file: " + javascriptFilename };
                    }

                    if (!String.IsNullOrEmpty(exportOptions.TemplateSettings.TemplateFile))
                    {
                        templateFilename = exportOptions.TemplateSettings.TemplateFile;
                        if (!File.Exists(templateFilename))
                            return new CoreOutputArgs { ErrorMessage = "Cannot find template file: " + templateFilename };

                        // Static fields of the template are filled from the document. When a
                        // processed copy is produced it replaces the template for the rest of the
                        // export and is deleted in the finally block.
                        processedTemplateFileName = StaticPdf.ProcessStaticFields(cadDocument, templateFilename, out trackingId, exportOptions, pdfFilename);
                        if (processedTemplateFileName != null)
                        {
                            templateFilename = processedTemplateFileName;
                        }

                        // The preferences object is passed by reference, so every later step uses
                        // whatever instance the template script leaves in exportOptions.
                        PdfInProcess.OverridePreferencesFromPdfTemplateScript(ref exportOptions);

                    }
                }

                // With no template, templateFilename is null and File.Exists(null) is false, so
                // PdfTemplateWants3DPrcData returns true. Geometry is then written whenever the
                // product has a root occurrence for export.
                if (PdfTemplateWants3DPrcData(templateFilename) && cadDocument.GetProduct().RootOccurrenceForExport != null)
                {
                    progressTracker.SetStatus("Exporting geometry to PDF '" + pdfFilename + "'");

                    WriteTemporaryPrcFile(exportOptions, cadDocument, out temporaryPrcFilename, progressTracker.CreateSubtracker(), exportActionId).MergeResult(outputArgs);

                }
                else
                    temporaryPrcFilename = "";

                progressTracker.FinishedItem();



                progressTracker.SetStatus("Exporting non-geometry data to PDF '" + pdfFilename + "'");
                if (outputArgs.Success && exportOptions.CreateAttributeXmlFile)
                    CreateXmlReportFile(pdfFilename, cadDocument).MergeResult(outputArgs);

                if (outputArgs.Success && !String.IsNullOrEmpty(templateFilename))
                    CreateXmlXfaDatasets(exportOptions, cadDocument, out xfaDataSets).MergeResult(outputArgs);

                if (outputArgs.Success)
                    WritePdfFile(pdfFilename, cadDocument, javascriptFilename, temporaryPrcFilename, templateFilename, xfaDataSets, exportOptions, progressTracker.CreateSubtracker()).MergeResult(outputArgs);


                if (outputArgs.Success && exportOptions.DocumentProperties != null && exportOptions.DocumentProperties.Count > 0)
                {
                    progressTracker.SetStatus("Writing document properties...");

                    // Properties are written into the finished PDF one at a time. A failed
                    // property adds an error through MergeResult but does not stop the remaining
                    // ones from being tried.
                    foreach (var namedValuePair in exportOptions.DocumentProperties)
                    {
                        if (!AddOrUpdateProperty(pdfFilename, new PdfProperty(namedValuePair.Name, namedValuePair.Value)))
                            new CoreOutputArgs { ErrorMessage = "Cannot write document property: " + namedValuePair.Name }.MergeResult(outputArgs);
                    }
                }
            }
            finally
            {
                // Cleanup runs even after an early return or exception. temporaryPrcFilename is
                // null when the write licence was missing and empty when no geometry was written,
                // and both cases skip deletion.
                if (!String.IsNullOrEmpty(temporaryPrcFilename))
                    File.Delete(temporaryPrcFilename);

                if (processedTemplateFileName != null)
                    File.Delete(processedTemplateFileName);
            }

            progressTracker.FinishedItem();
            
            // When static-field processing produced a tracking id and no error message was
            // recorded, the id is returned to the caller in ErrorMessage.
            if(trackingId != null && string.IsNullOrEmpty(outputArgs.ErrorMessage))
            {
                outputArgs.ErrorMessage = trackingId;
            }

            return outputArgs;
        }

        private bool PdfTemplateWants3DPrcData(string templateFilename)
        {
            // A missing, null or empty template name counts as wanting 3D data, so the library is
            // queried only for an existing template file.
            if (!File.Exists(templateFilename))
                return true;

            return CPdfLibrary.FindOutIfPdfFileWants3DPrcData(templateFilename);
        }

        private IOutputArgs CreateXmlXfaDatasets(PdfExportPreferences preferences, ICadDocument cadDocument, out string xfaDataSets)
        {
            // On success xfaDataSets holds the merged dataset text. On any exception it is set to
            // empty and the error message is prefixed with "Cannot embed XFA data".
            IOutputArgs returnVal = new CoreOutputArgs();

            try
            {
                string xmlAttributeData, attributeBindingData;
                BuildXmlReport(preferences, cadDocument, out xmlAttributeData, out attributeBindingData);
                xfaDataSets = MergeXfaDatasets(xmlAttributeData, attributeBindingData);
                returnVal.Success = true;
            }
            catch (Exception ex)
            {
                xfaDataSets = "";
                returnVal.ErrorMessage = "Cannot embed XFA data: " + ex.Message;
            }


            return returnVal;
        }

        private static string MergeXfaDatasets(string xmlAttributeData, string attributeBindingData)
        {

            // Empty input yields an empty string rather than an empty datasets element. For
            // example, attribute data "<a/>" with no binding data produces the namespace-qualified
            // datasets and data wrappers around "<a/>".
            if (String.IsNullOrEmpty(xmlAttributeData) && String.IsNullOrEmpty(attributeBindingData))
                return String.Empty;

            StringBuilder returnVal = new StringBuilder();

            returnVal.Append("<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data>");

            // Binding data is placed before attribute data inside the xfa:data element.
            if (!String.IsNullOrEmpty(attributeBindingData))
                returnVal.Append(attributeBindingData);

            if (!String.IsNullOrEmpty(xmlAttributeData))
                returnVal.Append(xmlAttributeData);

            returnVal.Append("</xfa:data></xfa:datasets>");

            return returnVal.ToString();
        }

        private static IOutputArgs CreateXmlReportFile(string pdfFileName, ICadDocument cadDocument)
        {
            // The report path reuses the PDF's directory and base name with an .xml extension, so
            // "out/model.pdf" gives "out/model.xml". FileMode.Create overwrites an existing
            // report.
            string filepath = Path.Combine(Path.GetDirectoryName(pdfFileName), Path.GetFileNameWithoutExtension(pdfFileName) + ".xml");

            PdfXmlReport pdfXmlReport = new PdfXmlReport();
            using (var outputStream = new FileStream(filepath, FileMode.Create))
            {
                // The stream is disposed when WriteProduct returns or throws, and its result is
                // returned unchanged.
                return pdfXmlReport.WriteProduct(outputStream, cadDocument, true);
            }
        }

        private IOutputArgs WritePdfFile(string pdfFilename, ICadDocument cadDocument, string javaScriptFilename, string temporaryPrcFilename, string templateFileName, string xfaDataSets, PdfExportPreferences preferences, ProgressTracker progressTracker)
        {
            IOutputArgs outputArgs = new CoreOutputArgs { Success = true };
            // The write licence is checked again here, so this method fails on its own when the
            // licence is missing.
            if (WriteLicensed)
            {
                string fullPdfFilename = Path.GetFullPath(pdfFilename);
                // A null template name stays null rather than being resolved, which keeps the
                // no-template path in EmbedPrcInPdf.
                string fullTemplateFilename = templateFileName == null ? null : Path.GetFullPath(templateFileName);
                IOutputArgs writePdfArgs = EmbedPrcInPdf(fullPdfFilename, cadDocument, temporaryPrcFilename, javaScriptFilename,
                                                fullTemplateFilename, xfaDataSets,
                                                preferences, progressTracker);


                // The fresh successful result is kept only when the embed step succeeded with an
                // empty message. Otherwise the embed step's own result is returned.
                if (!writePdfArgs.Success || writePdfArgs.ErrorMessage.Length > 0)
                {
                    outputArgs = writePdfArgs;
                }
            }
            else
            {
                outputArgs.Success = false;
                outputArgs.ErrorMessage = "Required license to write Pdf files could not be obtained.";
            }

            return outputArgs;
        }

        private IOutputArgs WriteTemporaryPrcFile(PdfExportPreferences preferences, ICadDocument cadDocument, out string temporaryPrcFilename, ProgressTracker progressTracker, int exportActionId)
        {
            // Without a write licence no temporary file is reserved, and the out name is set to
            // null so the caller's cleanup skips it.
            if (!WriteLicensed)
            {
                temporaryPrcFilename = null;
                return new CoreOutputArgs { Success = false, ErrorMessage = "Required license to write Pdf files could not be obtained." };
            }

            // The PRC exporter is marked for internal use and given empty named options, so only
            // the options copied below from the PDF preferences shape the PRC output.
            PrcFileFormat prcFileFormat = new PrcFileFormat();
            prcFileFormat.IsBeingUsedInternally = true;
            prcFileFormat.SetNamedOptions(new ListDictionary());

            // The same reserve-by-move pattern as in ReadPdfDocument gives a unique .prc path that
            // WriteDocument then fills.
            string fileName = Path.GetTempFileName();
            temporaryPrcFilename = fileName + ".prc";

            File.Delete(temporaryPrcFilename);
            File.Move(fileName, temporaryPrcFilename);
            prcFileFormat.GetPrcExportOptions().GeneratePrcToEmbedInPdf = true;
            prcFileFormat.GetPrcExportOptions().IncludeGdtToFaceAssociation = preferences.IncludeGdtToFaceAssociation;
            prcFileFormat.GetPrcExportOptions().OptimizeGdtAssociationsForReader11 = preferences.OptimizeForReader11;
            prcFileFormat.GetPrcExportOptions().CompressMesh = preferences.CompressMesh;
            prcFileFormat.GetPrcExportOptions().SoftwareStippling = preferences.SoftwareStippling;
            prcFileFormat.GetPrcExportOptions().ShowGdtInFront = preferences.ShowGdtInFront;
            prcFileFormat.GetPrcExportOptions().DesiredPointFontOnExport = preferences.DesiredPointFontOnExport;
            // The PMI color override is set only when the PDF preferences enable it. Otherwise it
            // is null.
            prcFileFormat.GetPrcExportOptions().PmiColorOverride = preferences.EnablePmiColor ? new Color4f(preferences.PmiColor) : null;
            prcFileFormat.GetPrcExportOptions().GdtFillStyle = preferences.GdtFillStyle;

            return prcFileFormat.WriteDocument(temporaryPrcFilename, cadDocument, exportActionId, progressTracker);
        }


        private IOutputArgs EmbedPrcInPdf(string pdfFilename, ICadDocument cadDocument, string prcFileName, string javaScriptFilename, string templateFileName, string xfaDataSets, PdfExportPreferences preferences, ProgressTracker progressTracker)
        {
            string absolutePdfFilename = Path.GetFullPath(pdfFilename);
            // A null or empty template selects the plain writer. Otherwise the template writer
            // receives the template path and the XFA dataset text.
            if (String.IsNullOrEmpty(templateFileName))
            {
                return PdfInProcess.WritePdfFile(cadDocument, prcFileName, absolutePdfFilename, javaScriptFilename, preferences, progressTracker);
            }
            else
            {
                string absoluteTemplateFilename = Path.GetFullPath(templateFileName);
                return PdfInProcess.WritePdfWithTemplate(cadDocument, prcFileName, absoluteTemplateFilename,
                                                absolutePdfFilename, javaScriptFilename, xfaDataSets, preferences, progressTracker);
            }
        }

        private void BuildXmlReport(PdfExportPreferences preferences, ICadDocument cadDocument,
                                    out string xmlAttributeData, out string attributeBindingData)
        {
            xmlAttributeData = "";
            attributeBindingData = "";

            StringBuilder returnVal = new StringBuilder();

            // This is reached only after a template file was taken from TemplateSettings, which
            // the caller checks for null first.
            IPdfTemplateSettings pdfTemplateSettings = preferences.TemplateSettings;

            using (var memoryStream = new MemoryStream())
            {
                PdfXmlReport pdfXmlReport = new PdfXmlReport(pdfTemplateSettings.EmbedViewImages, pdfTemplateSettings.ViewImageWidth,
                                                pdfTemplateSettings.ViewImageHeight, pdfTemplateSettings.ViewImageBackgroundColor);
                IOutputArgs outputArgs = pdfXmlReport.WriteProduct(memoryStream, cadDocument, pdfTemplateSettings.EmbedXmlAttributeData);

                // If the report fails, both outputs stay empty. MergeXfaDatasets then returns an
                // empty string and CreateXmlXfaDatasets still reports success.
                if (!outputArgs.Success)
                    return;

                // The stream bytes are decoded as UTF-8 and a fixed count of leading characters is
                // dropped. If the text is shorter, Substring throws, and CreateXmlXfaDatasets
                // turns that exception into its error message.
                xmlAttributeData = UTF8Encoding.UTF8.GetString(memoryStream.ToArray()).Substring(41);
            }

            // attributeBindingData is taken from a builder that nothing in this method appends to.
            attributeBindingData = returnVal.ToString();
        }

        public byte[] GetBytesFromXfaDatasets(string templateFileName)
        {
            // The path is resolved against the current directory before the existence check. The
            // exception carries the name as passed in.
            string absolutePathFilename = Path.GetFullPath(templateFileName);

            if(!File.Exists(absolutePathFilename))
                throw new FileNotFoundException(templateFileName);

            return PdfInProcess.GetXfaDatasets(absolutePathFilename);
        }

        public byte[] GetBytesFromXfaTemplate(string templateFileName)
        {
            string absolutePathFilename = Path.GetFullPath(templateFileName);

            if(!File.Exists(absolutePathFilename))
                throw new FileNotFoundException(templateFileName);

            return PdfInProcess.GetXfaTemplate(absolutePathFilename);
        }

        public override String[] GetImportSupportedFileExtensions()
        {
            return new String[] { ".pdf" };
        }

        public override String[] GetExportSupportedFileExtensions()
        {
            return new String[] { ".pdf" };
        }

        public override string GetPopularName()
        {
            return "Adobe 3D PDF";
        }


        /// <summary>
        /// Reading reports this fixed value regardless of caller.
        /// </summary>
        public sealed override int ReadBit
        {
            get { return 55480; }
        }

        public sealed override int WriteBit
        {
            get
            {
                // When the command-line wrapper reports an authorized caller, 0 is returned
                // instead of the value ReadBit uses.
                if (CoreWrapperCommandLine.IsAuthorizedCaller())
                    return 0;
                    
                return 55480;
            }
        }



        //------------------------------------------------ protected member functions

        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return new PdfExportPreferences();
        }

        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new PrcImportPreferences();
        }


        public XmlDocument GetXfaDatasets(string pdfFilename)
        {
            // The bytes are decoded as UTF-8 and parsed. LoadXml throws if the dataset text is not
            // well-formed XML, and a missing file throws from GetBytesFromXfaDatasets.
            byte[] datasetXmlBytes = GetBytesFromXfaDatasets(pdfFilename);
            var datasetDocument = new XmlDocument();
            datasetDocument.LoadXml(UTF8Encoding.UTF8.GetString(datasetXmlBytes));
            return datasetDocument;
        }



        /// <summary>
        /// This is the same call WritePdfDocument uses for each export property; it returns false
        /// when the library cannot write the property.
        /// </summary>
        public bool AddOrUpdateProperty(string filename, PdfProperty pdfProperty)
        {
            return CPdfLibrary.AddProperty(filename, pdfProperty);
        }

        public List<PdfProperty> GetProperties(string filename)
        {
            return CPdfLibrary.GetProperties(filename);
        }

        public override bool CanHandlePartBodies()
        {
            return true;
        }
    }
}
