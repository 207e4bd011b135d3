// Stand-in for the Selmevex Core host's native PDF library (host program, not part of this repository):
// writes 3D PDFs that embed PRC data and 3D JavaScript, fills PDF templates, reads the embedded PRC back,
// reads XFA packets and reads and writes document properties, over PDFsharp.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// The host's native PDF library.
    /// </summary>
    public static class CPdfLibrary
    {
        private const string ThreeDFieldName = "3D";
        private const double PageMargin = 36;
        private static readonly string[] StandardInfoKeys =
            { "/Title", "/Author", "/Subject", "/Keywords", "/Creator", "/Producer", "/CreationDate", "/ModDate", "/Trapped" };
        private static readonly Regex XfaScript = new Regex(@"<script\b[^>]*>(.*?)</script>", RegexOptions.Singleline);

        /// <summary>
        /// Writes a one-page PDF whose page holds a 3D annotation with the PRC data and the 3D JavaScript.
        /// </summary>
        public static IOutputArgs WriteToPdfFile(ICadDocument cadDocument, string prcFile, string javaScriptFile, string pdfFile,
            IPdfExportPreferences preferences, ProgressTracker progressTracker, PrcGuidNameMap guidNameMap)
        {
            using (var document = new PdfDocument())
            {
                var page = document.AddPage();
                var box = page.MediaBox;
                var rect = new PdfRectangle(new XPoint(box.X1 + PageMargin, box.Y1 + PageMargin), new XPoint(box.X2 - PageMargin, box.Y2 - PageMargin));
                Add3dAnnotation(document, page, rect, cadDocument, prcFile, javaScriptFile, preferences);
                document.Save(pdfFile);
            }
            return new CoreOutputArgs { Success = true };
        }

        /// <summary>
        /// Fills the copied template: places the 3D annotation on the "3D" field, puts the data script in the place of the
        /// template's script with the data token and writes the XFA datasets.
        /// </summary>
        public static IOutputArgs WritePdfWithTemplate(ICadDocument cadDocument, string prcFile, string javaScriptFile, string pdfFile,
            IPdfExportPreferences preferences, string xfaDataSets, string dataJavascript, IPdfAcroTemplateData acroData,
            ProgressTracker progressTracker, PrcGuidNameMap guidNameMap)
        {
            using (var document = Open(pdfFile, PdfDocumentOpenMode.Modify))
            {
                var acroForm = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
                if (!string.IsNullOrEmpty(prcFile))
                {
                    var field = Find3dField(document);
                    var widget = field.Elements["/Rect"] != null ? field : (PdfDictionary)Resolve(field.Elements.GetArray("/Kids").Elements[0]);
                    var page = document.Pages.Cast<PdfPage>().First(p => p.Elements.GetArray("/Annots")?.Elements.Any(a => Resolve(a) == widget) == true);
                    RemoveWhere(page.Elements.GetArray("/Annots"), a => a == widget);
                    RemoveWhere(acroForm.Elements.GetArray("/Fields"), f => f == field);
                    Add3dAnnotation(document, page, widget.Elements.GetRectangle("/Rect"), cadDocument, prcFile, javaScriptFile, preferences);
                }

                if (dataJavascript != null && acroData.SelmevexCoreDataJavascriptIndex >= 0)
                {
                    if (acroData.TemplateType == ETemplateTypes.Form)
                    {
                        var text = PacketText(document, "template");
                        var script = XfaScript.Matches(text)[acroData.SelmevexCoreDataJavascriptIndex].Groups[1];
                        SetPacket(document, "template", text.Substring(0, script.Index) + dataJavascript + text.Substring(script.Index + script.Length));
                    }
                    else
                    {
                        DocumentScripts(document)[acroData.SelmevexCoreDataJavascriptIndex].Elements["/JS"] = TextStream(document, dataJavascript).Reference;
                    }
                }

                if (!string.IsNullOrEmpty(xfaDataSets) && acroForm?.Elements["/XFA"] != null)
                {
                    SetPacket(document, "datasets", xfaDataSets);
                }
                document.Save(pdfFile);
            }
            return new CoreOutputArgs { Success = true };
        }

        /// <summary>
        /// Finds the template's document-level script that holds the token, else its XFA template script that holds it;
        /// the index is the script's place among the document-level scripts, or among the XFA template's scripts.
        /// </summary>
        public static string SearchTemplateForScriptWithToken(string templateFile, string token, out int scriptIndex, out bool isXfaTemplate)
        {
            using (var document = Open(templateFile, PdfDocumentOpenMode.Import))
            {
                var scripts = DocumentScripts(document).Select(action => ScriptText(action.Elements["/JS"])).ToList();
                scriptIndex = scripts.FindIndex(script => script.Contains(token));
                isXfaTemplate = false;
                if (scriptIndex >= 0)
                {
                    return scripts[scriptIndex];
                }

                var template = PacketText(document, "template");
                isXfaTemplate = template != null;
                scripts = template == null ? new List<string>() : XfaScript.Matches(template).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                scriptIndex = scripts.FindIndex(script => script.Contains(token));
                return scriptIndex >= 0 ? scripts[scriptIndex] : null;
            }
        }

        /// <summary>
        /// True when the PDF has a form field named "3D", the place for the 3D annotation.
        /// </summary>
        public static bool FindOutIfPdfFileWants3DPrcData(string pdfFile)
        {
            using (var document = Open(pdfFile, PdfDocumentOpenMode.Import))
            {
                return Find3dField(document) != null;
            }
        }

        /// <summary>
        /// Writes the PRC data of the PDF's first 3D annotation to a file.
        /// </summary>
        public static IOutputArgs DumpEmbedded3dFiles(string pdfFile, string prcFile, string password)
        {
            using (var document = PdfReader.Open(new MemoryStream(File.ReadAllBytes(pdfFile)), password, PdfDocumentOpenMode.Import))
            {
                var stream = document.Pages.Cast<PdfPage>()
                    .SelectMany(page => page.Elements.GetArray("/Annots")?.Elements.Select(Resolve).OfType<PdfDictionary>() ?? Enumerable.Empty<PdfDictionary>())
                    .Where(annotation => annotation.Elements.GetName("/Subtype") == "/3D")
                    .Select(annotation => annotation.Elements.GetDictionary("/3DD"))
                    .FirstOrDefault(data => data?.Stream != null && data.Elements.GetName("/Subtype") == "/PRC");
                if (stream == null)
                {
                    return new CoreOutputArgs { ErrorMessage = $"No embedded PRC data found in {pdfFile}" };
                }
                File.WriteAllBytes(prcFile, stream.Stream.UnfilteredValue);
                return new CoreOutputArgs { Success = true };
            }
        }

        /// <summary>
        /// Gets the XFA datasets packet of a PDF, or null when it has none.
        /// </summary>
        public static byte[] GetXfaDatasets(string pdfFile)
        {
            return PacketBytes(pdfFile, "datasets");
        }

        /// <summary>
        /// Gets the XFA template packet of a PDF, or null when it has none.
        /// </summary>
        public static byte[] GetXfaTemplate(string pdfFile)
        {
            return PacketBytes(pdfFile, "template");
        }

        /// <summary>
        /// Adds a custom document property to the PDF, or changes its value.
        /// </summary>
        public static bool AddProperty(string pdfFile, PdfProperty property)
        {
            using (var document = Open(pdfFile, PdfDocumentOpenMode.Modify))
            {
                document.Info.Elements.SetString("/" + property.Name, property.Value);
                document.Save(pdfFile);
            }
            return true;
        }

        /// <summary>
        /// Gets the custom document properties of the PDF.
        /// </summary>
        public static List<PdfProperty> GetProperties(string pdfFile)
        {
            using (var document = Open(pdfFile, PdfDocumentOpenMode.Import))
            {
                return document.Info.Elements.Keys.Where(key => !StandardInfoKeys.Contains(key))
                    .Select(key => new PdfProperty(key.Substring(1), document.Info.Elements.GetString(key))).ToList();
            }
        }

        private static PdfDocument Open(string pdfFile, PdfDocumentOpenMode mode)
        {
            return PdfReader.Open(new MemoryStream(File.ReadAllBytes(pdfFile)), mode);
        }

        private static PdfItem Resolve(PdfItem item)
        {
            return item is PdfReference reference ? reference.Value : item;
        }

        private static void Add3dAnnotation(PdfDocument document, PdfDictionary page, PdfRectangle rect,
            ICadDocument cadDocument, string prcFile, string javaScriptFile, IPdfExportPreferences preferences)
        {
            var settings = (CoreApplicationSettings)preferences;
            var background = (Color)settings["SceneBackgroundColor"];
            var views = cadDocument.GetProduct().TopLevelViews.ToList();

            var data = new PdfDictionary(document);
            data.Elements.SetName("/Type", "/3D");
            data.Elements.SetName("/Subtype", "/PRC");
            data.Elements["/JS"] = TextStream(document, File.ReadAllText(javaScriptFile)).Reference;
            if (views.Count > 0)
            {
                data.Elements["/VA"] = new PdfArray(document, views.Select(view => View(document, view, background)).ToArray());
                data.Elements.SetInteger("/DV", Math.Max(0, views.FindIndex(view => view.IsDefault)));
            }
            // The /PRC stream takes the bytes of prcFile unchanged. When that file was written by
            // ModelFile it holds XML, not the binary PRC that the host's kernel produces, so PDF
            // viewers that decode PRC show no model from it.
            data.CreateStream(File.ReadAllBytes(prcFile));
            document.Internals.AddObject(data);

            var activation = new PdfDictionary(document);
            activation.Elements.SetName("/A", "/PO");
            activation.Elements.SetBoolean("/TB", (bool)settings["ToolbarVisible"]);

            var annotation = new PdfDictionary(document);
            annotation.Elements.SetName("/Type", "/Annot");
            annotation.Elements.SetName("/Subtype", "/3D");
            annotation.Elements["/Rect"] = rect;
            annotation.Elements.SetInteger("/F", 4);
            annotation.Elements.SetString("/Contents", "3D Model");
            annotation.Elements["/3DD"] = data.Reference;
            annotation.Elements["/3DA"] = activation;
            document.Internals.AddObject(annotation);

            if (page.Elements.GetArray("/Annots") == null)
            {
                page.Elements["/Annots"] = new PdfArray(document);
            }
            page.Elements.GetArray("/Annots").Elements.Add(annotation.Reference);
        }

        private static PdfDictionary View(PdfDocument document, INamedView view, Color background)
        {
            // Camera to world: x to the right, y down, z along the view direction, origin at the camera (millimetres).
            var z = Unit(view.ViewDirection);
            var up = Unit(view.UpVector);
            var x = Unit(new Vector3(z.Y * up.Z - z.Z * up.Y, z.Z * up.X - z.X * up.Z, z.X * up.Y - z.Y * up.X));
            var y = new Vector3(z.Y * x.Z - z.Z * x.Y, z.Z * x.X - z.X * x.Z, z.X * x.Y - z.Y * x.X);
            var cameraToWorld = x.ToDoubles().Concat(y.ToDoubles()).Concat(z.ToDoubles()).Concat(view.Position.Scale(1000.0).ToDoubles());

            var projection = new PdfDictionary(document);
            projection.Elements.SetName("/Subtype", view.Projection == EViewProjectionMode.Orthographic ? "/O" : "/P");
            if (view.Projection == EViewProjectionMode.Perspective)
            {
                projection.Elements.SetReal("/FOV", view.FieldOfView * 180 / Math.PI);
            }

            var backgroundDictionary = new PdfDictionary(document);
            backgroundDictionary.Elements.SetName("/Type", "/3DBG");
            backgroundDictionary.Elements["/C"] = new PdfArray(document, new PdfReal(background.R / 255.0), new PdfReal(background.G / 255.0), new PdfReal(background.B / 255.0));

            var result = new PdfDictionary(document);
            result.Elements.SetName("/Type", "/3DView");
            result.Elements.SetString("/XN", view.PublishedName);
            result.Elements.SetString("/IN", view.PublishedName);
            result.Elements.SetName("/MS", "/M");
            result.Elements["/C2W"] = new PdfArray(document, cameraToWorld.Select(value => (PdfItem)new PdfReal(value)).ToArray());
            result.Elements.SetReal("/CO", view.TargetDistance * 1000.0);
            result.Elements["/P"] = projection;
            result.Elements["/BG"] = backgroundDictionary;
            return result;
        }

        private static Vector3 Unit(Vector3 vector)
        {
            var length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
            return vector.Scale(1.0 / length);
        }

        private static PdfDictionary TextStream(PdfDocument document, string text)
        {
            var bytes = text.All(c => c < 128) ? Encoding.ASCII.GetBytes(text)
                : Encoding.BigEndianUnicode.GetPreamble().Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray();
            var stream = new PdfDictionary(document);
            stream.CreateStream(bytes);
            document.Internals.AddObject(stream);
            return stream;
        }

        private static string ScriptText(PdfItem item)
        {
            item = Resolve(item);
            if (item is PdfString text)
            {
                return text.Value;
            }
            var bytes = ((PdfDictionary)item).Stream.UnfilteredValue;
            return bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2) : Encoding.GetEncoding(28591).GetString(bytes);
        }

        /// <summary>
        /// The document-level JavaScript actions of the /Names /JavaScript tree, in order.
        /// </summary>
        private static List<PdfDictionary> DocumentScripts(PdfDocument document)
        {
            var result = new List<PdfDictionary>();
            CollectNameTreeValues(document.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/JavaScript"), result);
            return result;
        }

        private static void CollectNameTreeValues(PdfDictionary node, List<PdfDictionary> values)
        {
            var names = node?.Elements.GetArray("/Names");
            for (int i = 1; names != null && i < names.Elements.Count; i += 2)
            {
                values.Add((PdfDictionary)Resolve(names.Elements[i]));
            }
            foreach (var kid in node?.Elements.GetArray("/Kids")?.Elements ?? Enumerable.Empty<PdfItem>())
            {
                CollectNameTreeValues((PdfDictionary)Resolve(kid), values);
            }
        }

        private static PdfDictionary Find3dField(PdfDocument document)
        {
            var fields = document.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
            return fields?.Elements.Select(Resolve).OfType<PdfDictionary>().FirstOrDefault(field => field.Elements.GetString("/T") == ThreeDFieldName);
        }

        private static void RemoveWhere(PdfArray array, Func<PdfItem, bool> predicate)
        {
            foreach (var item in array.Elements.Where(item => predicate(Resolve(item))).ToList())
            {
                array.Elements.Remove(item);
            }
        }

        private static byte[] PacketBytes(string pdfFile, string packetName)
        {
            using (var document = Open(pdfFile, PdfDocumentOpenMode.Import))
            {
                var text = PacketText(document, packetName);
                return text == null ? null : Encoding.UTF8.GetBytes(text);
            }
        }

        /// <summary>
        /// The XML of a named packet of the PDF's XFA (an array of packets or one stream), or null.
        /// </summary>
        private static string PacketText(PdfDocument document, string packetName)
        {
            if (Resolve(document.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements["/XFA"]) is PdfDictionary whole)
            {
                return PacketElement(LoadXml(whole), packetName)?.OuterXml;
            }
            var stream = Packet(document, packetName);
            return stream == null ? null : Encoding.UTF8.GetString(stream.Stream.UnfilteredValue);
        }

        private static XmlDocument LoadXml(PdfDictionary stream)
        {
            var xml = new XmlDocument();
            xml.Load(new MemoryStream(stream.Stream.UnfilteredValue));
            return xml;
        }

        private static XmlElement PacketElement(XmlDocument xdp, string packetName)
        {
            return xdp.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == packetName);
        }

        /// <summary>
        /// The stream of a named packet of an /XFA array, or null.
        /// </summary>
        private static PdfDictionary Packet(PdfDocument document, string packetName)
        {
            var packets = Resolve(document.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements["/XFA"]) as PdfArray;
            for (int i = 0; packets != null && i + 1 < packets.Elements.Count; i += 2)
            {
                if ((Resolve(packets.Elements[i]) as PdfString)?.Value == packetName)
                {
                    return (PdfDictionary)Resolve(packets.Elements[i + 1]);
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces a packet of the PDF's XFA (an array of packets or one stream), or adds it.
        /// </summary>
        private static void SetPacket(PdfDocument document, string packetName, string xml)
        {
            var xfa = Resolve(document.Internals.Catalog.Elements.GetDictionary("/AcroForm").Elements["/XFA"]);
            if (xfa is PdfDictionary whole)
            {
                var xdp = LoadXml(whole);
                var packet = xdp.ImportNode(new XmlDocument { InnerXml = xml }.DocumentElement, true);
                var old = PacketElement(xdp, packetName);
                if (old != null)
                {
                    xdp.DocumentElement.ReplaceChild(packet, old);
                }
                else
                {
                    xdp.DocumentElement.AppendChild(packet);
                }
                SetStreamBytes(whole, Encoding.UTF8.GetBytes(xdp.OuterXml));
                return;
            }

            var stream = Packet(document, packetName);
            if (stream == null)
            {
                var packets = (PdfArray)xfa;
                var end = packets.Elements.Count - ((Resolve(packets.Elements[packets.Elements.Count - 2]) as PdfString)?.Value == "postamble" ? 2 : 0);
                stream = new PdfDictionary(document);
                stream.CreateStream(new byte[0]);
                document.Internals.AddObject(stream);
                packets.Elements.Insert(end, stream.Reference);
                packets.Elements.Insert(end, new PdfString(packetName));
            }
            SetStreamBytes(stream, Encoding.UTF8.GetBytes(xml));
        }

        private static void SetStreamBytes(PdfDictionary stream, byte[] bytes)
        {
            stream.Stream.Value = bytes;
            stream.Elements.Remove("/Filter");
            stream.Elements.Remove("/DecodeParms");
        }
    }
}
