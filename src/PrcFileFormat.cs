/*
 * Implements PRC as a variant of PdfFormat with its own import and export option objects. Reading
 * requires the read license, goes through ReadHoopsFile with the PRC interop format, and then
 * rebuilds the product's occurrence tree. Writing starts a CPrcModel and runs CPrcExport with a
 * logger that feeds the action's import/export report. Any exception becomes an error message, and
 * the model is shut down whether or not the export throws. SetNamedOptions handles PRC-specific
 * option keys on top of the ones the base class handles.
 */
using System;
using System.Collections.Specialized;

using Selmevex.Core.Component.Cad.Prc;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;

using Microsoft.Extensions.Logging;


namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class PrcFileFormat : PdfFormat
    {
        public override FormatId Id => FormatIds.PrcFileFormat;

        public override ExportOptions GetExportOptions() => exportOptions;

        /// <summary>
        /// Returns the same instance as GetExportOptions, typed as PrcExportOptions so that
        /// PRC-specific fields such as CompressMesh can be set.
        /// </summary>
        public PrcExportOptions GetPrcExportOptions() => exportOptions;

        public override ImportOptions GetImportOptions() => importOptions;

        public PrcImportOptions GetPrcImportOptions() => importOptions;

        protected override IOutputArgs OnReadDocument
            (
            string inFileName,
            ICadDocument cadDocument,
            int importActionId,
            ICoreApplicationSettings importPreferences,
            ProgressTracker progressTracker
            )
        {
            // Without the read license no read is attempted, and a failed result with this message
            // is returned.
            if (!ReadLicensed)
                return new CoreOutputArgs { Success = false, ErrorMessage = "Required license to read PRC files could not be obtained." };

            IOutputArgs outputArgs = ReadHoopsFile(inFileName, EInteropFormats.PRC, cadDocument, importActionId);
            // Runs after the read whatever success ReadHoopsFile reports, so the tree reflects
            // whatever that call placed in the document.
            cadDocument.GetProduct().RebuildOccurrenceTree();
            return outputArgs;
        }

        private static TranslationLogger BuildLogger(ImportExportReport report)
        {
            // Debug messages and above go to the console; Information messages and above go to the
            // report.
            return new TranslationLoggerBuilder()
                .Console(LogLevel.Debug)
                .Report(LogLevel.Information, report)
                .Build();
        }

        protected override IOutputArgs OnWriteDocument
            (
            string fileName,
            ICadDocument cadDocument,
            ICoreApplicationSettings exportPreferences,
            int exportActionId,
            ProgressTracker progressTracker,
            out string documentId
            )
        {
            // No document id is produced for PRC output, so callers always receive null.
            documentId = null;

            ExportOptions exportOptions = GetExportOptions();
            // Starts as a failure so that, if CreatePrcFile throws, the returned result carries
            // Success false plus the exception message.
            IOutputArgs outputArgs = new CoreOutputArgs { Success = false };

            CPrcExport exportTool = new CPrcExport();

            // Named viewpoints are always written; no option controls this.
            const bool writeNamedViewpoints = true;

            CPrcModel prc = new CPrcModel();
            // The model is started before the export and shut down in the finally block; the
            // logger is a using declaration, so it is disposed only after that, at the end of the
            // method.
            prc.StartUp();

            using var logger = BuildLogger(cadDocument.GetOrCreateImportExportReport(exportActionId));
            try
            {
                outputArgs = exportTool.CreatePrcFile
                    (
                    cadDocument,
                    fileName,
                    exportOptions,
                    writeNamedViewpoints,
                    progressTracker,
                    logger
                    );
            }
            catch (Exception exception)
            {
                outputArgs.ErrorMessage = exception.Message;
            }
            finally
            {
                prc.ShutDown();
            }

            return outputArgs;
        }

        // Gets the supported file formats
        public override string[] GetImportSupportedFileExtensions()
        {
            return new string[] { ".prc" };
        }

        /// <summary>
        /// Gets the supported file formats
        /// </summary>
        public override string[] GetExportSupportedFileExtensions()
        {
            return new string[] { ".prc" };
        }

        /// <summary>
        /// Gets the popular name of the format.
        /// </summary>
        public override string GetPopularName()
        {
            return "Adobe PRC";
        }

        /// <summary>
        /// Gets the license ID for reading a PRC file.
        /// </summary>
        public sealed override int ReadBit => 55480;

        /// <summary>
        /// Gets the license ID for writing a PRC file.
        /// </summary>
        public sealed override int WriteBit
        {
            // Allows PRC export when used internally, even though it's not licensed
            get => IsBeingUsedInternally ? 512 : 55480;
        }

        /// <summary>
        /// Chooses which of the two WriteBit values is reported; it is false unless a caller sets
        /// it.
        /// </summary>
        public bool IsBeingUsedInternally { get; set; }

        // Gets the Format Group type
        public override uint GetFormatGroupType()
        {
            return 24u;
        }

        public override IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            // Base options are applied first; if they fail, none of the PRC keys are examined.
            IOutputArgs outputArgs = base.SetNamedOptions(optionSettings);
            if (!outputArgs.Success)
            {
                return outputArgs;
            }

            // Only Millimeter is accepted and the unit is checked but not stored; Enum.Parse is
            // case-sensitive here, so "Millimeter" passes, another member name gets the
            // must-be-Millimeter message, and an unknown name such as "mm" is caught as an
            // ArgumentException.
            if (optionSettings[@"Selmevex.Core.CadAdapter.Export.Prc.LengthUnit"] != null)
            {
                try
                {
                    if (!ELengthUnit.Millimeter.Equals((ELengthUnit)Enum.Parse(typeof(ELengthUnit), (string)optionSettings[@"Selmevex.Core.CadAdapter.Export.Prc.LengthUnit"])))
                    {
                        outputArgs.Success = false;
                        outputArgs.ErrorMessage = string.Format(@"Selmevex.Core.CadAdapter.Export.Prc.LengthUnit must be Millimeter");
                    }
                    else
                    {
                        outputArgs.Success = true;
                    }
                }
                catch (ArgumentException ex)
                {
                    outputArgs.Success = false;
                    outputArgs.ErrorMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, @"Selmevex.Core.CadAdapter.Export.Prc.LengthUnit has bad setting: {0}", ex);
                }
            }

            // These keys are applied even when the length unit check has set Success to false, and
            // their values must be boxed bools or the cast throws.
            if (optionSettings[@"Selmevex.Core.CadAdapter.Export.Prc.CompressMesh"] != null)
            {
                GetPrcExportOptions().CompressMesh = (bool)optionSettings[@"Selmevex.Core.CadAdapter.Export.Prc.CompressMesh"];
            }

            if (optionSettings[@"Selmevex.Core.CadAdapter.Export.Prc.SoftwareStippling"] != null)
            {
                GetPrcExportOptions().SoftwareStippling = (bool)optionSettings[@"Selmevex.Core.CadAdapter.Export.Prc.SoftwareStippling"];
            }

            return outputArgs;
        }

        /// <summary>
        /// Supplies the PRC-specific preference objects that the base class asks for.
        /// </summary>
        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new PrcImportPreferences();
        }

        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return new PrcExportPreferences();
        }

        public override bool CanHandlePartBodies()
        {
            return true;
        }

        /// <summary>
        /// Created once per format instance and returned by both the general and the typed getters,
        /// so option changes carry over between reads and writes.
        /// </summary>
        private readonly PrcExportOptions exportOptions = new PrcExportOptions();
        private readonly PrcImportOptions importOptions = new PrcImportOptions();
    }
}
