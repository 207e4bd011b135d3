// The host's part: a small console host that creates the component's real classes, the way the
// Selmevex Core host does, and prints what they give. See README.md for the commands.

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Configure;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace PdfExample
{
    /// <summary>
    /// Runs one command-line command against the PDF, 2D PDF and PRC format classes and prints what
    /// they give. Main takes the first argument as the command and passes the remaining arguments
    /// to a handler. Each handler builds the objects it needs, makes one or a few calls on them and
    /// writes the outcome to the console. Export, export-prc and properties share Pairs to turn
    /// Name=Value arguments into settings. Handlers that finish through Print return 0 on success
    /// and 1 on failure, and an unknown command returns 2.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment, which the settings command's form and
        /// property grid rely on.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // With no arguments, FirstOrDefault gives null, which matches no case and falls to the
            // usage text. The import, xfa, fields and text commands index rest[0], so they need a
            // file argument.
            var rest = args.Skip(1).ToArray();
            switch (args.FirstOrDefault())
            {
                case "formats":
                    return Formats();
                case "export":
                    return Export(rest);
                case "import":
                    return Import(rest[0]);
                case "export-prc":
                    return ExportPrc(rest);
                case "import-2d":
                    return Import2d(rest);
                case "properties":
                    return Properties(rest);
                case "xfa":
                    return Xfa(rest[0]);
                case "fields":
                    Console.Write(new PdfFormFieldExtractor().ExtractToCsv(rest[0]));
                    return 0;
                case "text":
                    Console.WriteLine(DynamicPdfHelpers.GetText(rest[0]));
                    Console.WriteLine("Form fields: " + DynamicPdfHelpers.GetNumberOfFields(rest[0]));
                    return 0;
                case "recipe":
                    return Recipe(rest);
                case "settings":
                    return Settings();
                default:
                    // Exit code 2 marks a usage error, apart from the 1 that Print returns when an
                    // operation fails.
                    Console.Error.WriteLine("Commands: formats | export model.xml out.pdf [template.pdf] [--xml] [Name=Value ...] | import file.pdf|file.prc | export-prc model.xml out.prc [Option=Value ...] | import-2d a.pdf [b.pdf ...] | properties file.pdf [Name=Value ...] | xfa file.pdf | fields file.pdf | text file.pdf | recipe [template.pdf] | settings");
                    return 2;
            }
        }

        private static int Formats()
        {
            foreach (CadFileFormat format in new CadFileFormat[] { new PdfFileFormat(), new Pdf2dFileFormat(), new PrcFileFormat() })
            {
                Console.WriteLine($"{format.GetPopularName()}: import {string.Join(" ", format.GetImportSupportedFileExtensions())}; " +
                    $"export {string.Join(" ", format.GetExportSupportedFileExtensions())}; " +
                    $"read licensed {format.ReadLicensed}; write licensed {format.WriteLicensed}");
            }
            return 0;
        }

        private static int Export(string[] args)
        {
            var format = new PdfFileFormat();
            var preferences = (PdfExportPreferences)format.ExportPreferences;
            // Contains checks the whole argument array, so --xml may stand in any position.
            preferences.CreateAttributeXmlFile = args.Contains("--xml");
            // The template is the first argument after the model and output paths that has no '='
            // and ends in .pdf, in any case. For example, "m.xml out.pdf tpl.PDF Title=a.pdf"
            // picks tpl.PDF; Title=a.pdf is skipped because it holds '='.
            var template = args.Skip(2).FirstOrDefault(a => !a.Contains("=") && a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
            if (template != null)
            {
                preferences.TemplateSettings = new PdfTemplateSettings { TemplateFile = template };
            }
            // The property list is set even when no pairs were given, in which case it is empty.
            var properties = new NameValuePairs();
            properties.AddRange(Pairs(args.Skip(2)).Select(p => new NameValuePair { Name = p.Key, Value = p.Value }));
            preferences.DocumentProperties = properties;
            // args[0] is the model XML and args[1] the output path. The out value is discarded.
            var result = format.WriteDocument(args[1], CadDocument.Load(args[0]), 1, new ProgressTracker(), out _);
            return Print(result);
        }

        private static int Import(string file)
        {
            // A .prc extension, in any case, selects the PRC format; any other file is read as
            // PDF. The file is read into a new empty document, and only the outcome is printed.
            CadFileFormat format = file.EndsWith(".prc", StringComparison.OrdinalIgnoreCase) ? new PrcFileFormat() : new PdfFileFormat();
            return Print(format.ReadDocument(file, new CadDocument(), 1, new ProgressTracker()));
        }

        private static int ExportPrc(string[] args)
        {
            var format = new PrcFileFormat();
            var options = new ListDictionary();
            foreach (var pair in Pairs(args.Skip(2)))
            {
                // bool.TryParse ignores case, so "True" and "false" become booleans and every
                // other value stays a string. A later duplicate key replaces the earlier one. For
                // example, "Compress=True Name=x" gives {Compress: true, Name: "x"}.
                options[pair.Key] = bool.TryParse(pair.Value, out var flag) ? flag : (object)pair.Value;
            }
            // The file is written only when the options are accepted. Otherwise the failing result
            // from SetNamedOptions is what gets printed.
            var result = format.SetNamedOptions(options);
            if (result.Success)
            {
                result = format.WriteDocument(args[1], CadDocument.Load(args[0]), 1, new ProgressTracker());
            }
            return Print(result);
        }

        private static int Import2d(string[] files)
        {
            // OR-ing the 0/1 results makes the exit code 1 if any file fails, while the remaining
            // files are still read. With no files, the result is 0.
            var status = 0;
            foreach (var file in files)
            {
                status |= Print(new Pdf2dFileFormat().ReadDocument(file, new CadDocument(), 1, new ProgressTracker()));
            }
            return status;
        }

        private static int Properties(string[] args)
        {
            var format = new PdfFileFormat();
            // Skip(1) keeps the file path out of the pairs. Each pair is written to the file
            // before the properties are read back, so the listing includes these updates.
            foreach (var pair in Pairs(args.Skip(1)))
            {
                format.AddOrUpdateProperty(args[0], new PdfProperty(pair.Key, pair.Value));
            }
            foreach (var property in format.GetProperties(args[0]))
            {
                Console.WriteLine($"{property.Name}={property.Value}");
            }
            return 0;
        }

        private static int Xfa(string file)
        {
            var format = new PdfFileFormat();
            Console.WriteLine(format.GetXfaDatasets(file).OuterXml);
            // The XFA template comes back as bytes and is decoded as UTF-8 for printing.
            Console.WriteLine(System.Text.Encoding.UTF8.GetString(format.GetBytesFromXfaTemplate(file)));
            return 0;
        }

        private static int Recipe(string[] args)
        {
            var preferences = new PdfExportPreferences();
            if (args.Length > 0)
            {
                preferences.TemplateSettings = new PdfTemplateSettings { TemplateFile = args[0] };
            }
            // The visitor only prints each filename preference it is shown; it never calls the
            // setters, so the preferences stay unchanged.
            preferences.AcceptVisitor(new ActionInfo("Export PDF"), FormatIds.PdfFileFormat, new PrintingVisitor());
            return 0;
        }

        private static int Settings()
        {
            var preferences = new PdfExportPreferences();
            using (var form = new Form { Text = "PDF export preferences", Width = 500, Height = 600 })
            {
                form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = preferences });
                // Application.Run blocks until the form is closed. The property grid edits the
                // preferences object directly, so whatever the user changed is present afterwards.
                Application.Run(form);
            }
            if (preferences.TemplateSettings != null)
            {
                using (var writer = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true }))
                {
                    new XmlSerializer(typeof(PdfTemplateSettings)).Serialize(writer, preferences.TemplateSettings);
                }
                // Ends the serialized XML with a line break, so any later output starts on a new
                // line.
                Console.WriteLine();
            }
            return 0;
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(IEnumerable<string> args)
        {
            // Each argument is split at its first '=', so "A=b=c" gives key A and value "b=c", and
            // "=x" gives an empty key. Arguments without '=' are left out.
            return args.Where(a => a.Contains("="))
                .Select(a => new KeyValuePair<string, string>(a.Substring(0, a.IndexOf('=')), a.Substring(a.IndexOf('=') + 1)));
        }

        private static int Print(IOutputArgs result)
        {
            // The error message is printed after a success too, so anything the result carries is
            // shown either way.
            Console.WriteLine(result.Success ? "Succeeded. " + result.ErrorMessage : "Failed: " + result.ErrorMessage);
            return result.Success ? 0 : 1;
        }

        /// <summary>
        /// Prints each preference a recipe visit shows.
        /// </summary>
        private class PrintingVisitor : IRecipeVisitor
        {
            /// <summary>
            /// Prints the action, format, key and current filename; setFilename is not called.
            /// </summary>
            public void VisitFilenamePreference(ActionInfo owningActionInfo, FormatId formatId, PreferenceKeyAttribute key, string filename, Action<string> setFilename)
            {
                Console.WriteLine($"{owningActionInfo} {formatId} {key}: {filename}");
            }

            /// <summary>
            /// Prints the filenames comma-separated; an empty sequence prints nothing after the
            /// colon.
            /// </summary>
            public void VisitArrayOfFilenamesPreference(ActionInfo owningActionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> filenames, Action<IEnumerable<string>> setFilenames)
            {
                Console.WriteLine($"{owningActionInfo} {formatId} {key}: {string.Join(", ", filenames)}");
            }
        }
    }
}
