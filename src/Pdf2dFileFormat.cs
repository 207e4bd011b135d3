/*
 * Imports PDF files into a CAD document as documents holding a single first-page thumbnail.
 * OnReadDocument accepts one path or an encoded list of paths, splits its progress tracker across
 * them and calls Read2dPdf for each in order. Read2dPdf registers an import report and builds the
 * font path list. It then installs a temporary assembly resolver so the Datalogics PDF library
 * loads from its SDK folder, and asks DocToImage for the first-page bitmap, using a built-in PDF
 * icon if that fails. The bitmap is stored as PNG bytes in one page, alongside the file's name,
 * full path and real page count.
 */
using Selmevex.Core.Component.Cad.Implementation.Formats.Properties;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Security;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class Pdf2dFileFormat : PdfFormat
    {
        public override FormatId Id
        {
            get { return FormatIds.Pdf2dFileFormat; }
        }

        protected override IOutputArgs OnReadDocument(string inFileName,
                                                      ICadDocument cadDocument,
                                                      int importActionId,
                                                      ICoreApplicationSettings importPreferences,
                                                      ProgressTracker progressTracker)
        {
            // Without a read license nothing is imported, and the progress tracker is never
            // initialised.
            if (!ReadLicensed)
            {
                return new CoreOutputArgs
                {
                    Success = false,
                    ErrorMessage = "Required license to read PDF files could not be obtained."
                };
            }

            IOutputArgs outArgs = new CoreOutputArgs
            {
                Success = true
            };

            // Each decoded file gets its own sub-tracker and an importIndex equal to its position
            // in the list, starting at 0.
            if (MultiFilenameHelpers.IsMultiFileEncodedString(inFileName))
            {
                var encodedFilenameList = MultiFilenameHelpers.DecodeMultipleFilenames(inFileName);
                progressTracker.Init(encodedFilenameList.Count);
                var index = 0;
                foreach (var fileName in encodedFilenameList)
                {
                    outArgs = Read2dPdf(fileName, cadDocument, importActionId, index, progressTracker.CreateSubtracker());
                    progressTracker.FinishedItem();
                    // The loop stops at the first file whose result reports failure and returns
                    // that result; files after it are not read.
                    if (!outArgs.Success)
                    {
                        break;
                    }
                    ++index;
                }
            }
            else
            {
                progressTracker.Init(1);
                outArgs = Read2dPdf(inFileName, cadDocument, importActionId, 0, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }

            return outArgs;
        }

        private IOutputArgs Read2dPdf(string sourcePdfFile,
                                      ICadDocument cadDocument,
                                      int importActionId,
                                      int importIndex,
                                      ProgressTracker progressTracker)
        {
            var importExportReport = new ImportExportReport
            {
                ActionId = importActionId
            };

            // The report is attached before any work, so messages added later, such as the
            // thumbnail fallback, end up in the CAD document's reports.
            cadDocument.AddImportExportReport(importExportReport);

            // Relative paths are made absolute here, so the source path stored in the new document
            // is a full path.
            sourcePdfFile = System.IO.Path.GetFullPath(sourcePdfFile);

			var pathUpdater = new DynamicThirdPartyPathUpdater();
			pathUpdater.Update();

			var pdfLibraryFontPath = pathUpdater.GetCompletePdfLibraryFontPath();
            var pdfLibraryCMapFontPath = pathUpdater.GetCompletePdfLibraryFontCMapPath();

            // The ';' separator matches the split in DocToImage.GetFontDirectories; both
            // directories must exist or the thumbnail falls back to the icon.
            var fontList = pdfLibraryFontPath + ";" + pdfLibraryCMapFontPath;
        
            // The two steps are each closed by one FinishedItem, after the thumbnail and after the
            // page is built.
            progressTracker.Init(2); //two tasks; Image creation and pdf processing
            progressTracker.SetStatus("Extracting image thumbnail for first page...");

            IOutputArgs outArgs = new CoreOutputArgs
            {
                Success = true
            };

            Bitmap bitmap;
            int truePageCount = 0;

            // Handles only requests whose assembly name starts with "Datalogics.PDFL" and loads
            // the DLL from the SDK path. A load error is logged and rethrown, and returning null
            // leaves every other assembly to normal resolution.
            ResolveEventHandler resolvePdfLibrary = (object sender, ResolveEventArgs args) =>
            {
                if (args.Name.StartsWith("Datalogics.PDFL"))
                {
                    var basePath = pathUpdater.GetCompletePdfLibrarySdkPath();
                    System.Reflection.Assembly retAssembly = null;
                    try
                    {
                        retAssembly = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(basePath, "Datalogics.PDFL.dll"));
                    }
                    catch (Exception e)
                    {
                        LoggingDocument.LogError("Unable to load PDF libraries. BasePath: '" + basePath + "'. Error: " + e.Message);
                        throw;
                    }
                    return retAssembly;
                }
                return null;
            };

            // The handler must be in place before DocToImage runs, because its methods use
            // Datalogics types and the runtime resolves that assembly when they are first used.
            // The finally block removes it so it does not stay registered on the application
            // domain.
            AppDomain.CurrentDomain.AssemblyResolve += resolvePdfLibrary;

            try
            {
                bitmap = (new DocToImage()).GetFirstPageImage(fontList, sourcePdfFile, out truePageCount);
            }
            catch(Exception e)
            {
                // Any failure, including missing font directories, only costs the thumbnail: the
                // generic icon is used and the import continues. truePageCount stays 0 unless the
                // failure came after DocToImage had read the page count.
                var message = "Using generic image because image extraction process has failed: " + e.Message;
                LoggingDocument.LogInfo(message);
                importExportReport.AddLogLine(message);
                bitmap = Resources.PdfIcon;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolvePdfLibrary;
            }

            progressTracker.FinishedItem();

            if (!outArgs.Success)
            {
                return outArgs;
            }

            progressTracker.SetStatus("Processing document...");

            // Only one page entry is created, numbered 1, whatever truePageCount is; the real
            // count is passed separately to CadDocDocument.
            var documentPageList = new List<ICadDocDocumentPage>
            {
                new CadDocDocumentPage(cadDocument,
                    importActionId,
                    importIndex,
                    1,
                    ImageHelpers.GetBytes(bitmap, ImageFormat.Png),
					pageRotation:RotationAngleSetting.Rotation0,
					isImageSizeConstrained:false)
			};
            // The bitmap is disposed once its PNG bytes have been taken.
            bitmap?.Dispose();
            progressTracker.FinishedItem();

            //Add new Document to CAD doc
            var newDocument = new CadDocDocument(cadDocument,
                                                 importActionId,
                                                 importIndex,
                                                 documentPageList,
                                                 System.IO.Path.GetFileNameWithoutExtension(sourcePdfFile),
                                                 sourcePdfFile,
                                                 truePageCount);

            cadDocument.AddDocument(newDocument);
            outArgs.Success = true;

            return outArgs;
        }

        public override string[] GetImportSupportedFileExtensions()
        {
            return new[] { ".pdf" };
        }

        public override string GetPopularName()
        {
            return "Adobe PDF Document";
        }

        sealed public override int ReadBit
        {
            get { return 55480; }
        }

        public override int WriteBit
        {
            get { return 55480; }
        }

        /// <summary>
        /// Pdf2dImportPreferences declares no members of its own, so PDF import adds no settings
        /// beyond the base class.
        /// </summary>
        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new Pdf2dImportPreferences();
        }
    }

    public class Pdf2dImportPreferences : CoreApplicationSettings
    {
    }

}
