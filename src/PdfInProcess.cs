/*
 * Writes PDF files from a CAD document and a PRC file by generating a temporary JavaScript file
 * and passing it to CPdfLibrary. The script is built in a fixed order: PMI highlight data,
 * animation steps, per-view colour and opacity overrides, a one-shot background-colour handler,
 * render and lighting settings, and then a caller-supplied script. The template path also reads a
 * parameter line between two marker tokens in a script inside the template PDF. It then generates
 * JSON product data and splices it back between those markers. Both entry points take a
 * PrcShelveData that the document has shelved, and they use its face maps and GUID name map.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static class PdfInProcess
    {
        /// <summary>
        /// Marker that begins the parameter line inside a template script. The parameters are the
        /// text from just after this token up to the next newline, and they are parsed as JSON. The
        /// leading newline means the token is matched only when it starts a line.
        /// </summary>
        const string MagicStartToken = "\n// ANARKCOREDATA_BEGIN ";
        /// <summary>
        /// Marker for the end of the replaceable block. Everything from this token onward is kept
        /// when the generated JSON is spliced in.
        /// </summary>
        const string MagicEndToken = "\n// ANARKCOREDATA_END";

        /// <summary>
        /// Settings read from the template's parameter line, passed to
        /// CPdfLibrary.WritePdfWithTemplate together with the generated script text.
        /// </summary>
        public class PdfAcroTemplateData : IPdfAcroTemplateData
        {
            /// <summary>
            /// Index of the template script that holds the start token, as reported by the library
            /// search. It is -1 when there is no template file or no such script.
            /// </summary>
            public int SelmevexCoreDataJavascriptIndex { get; set; }
            public ETemplateTypes TemplateType { get; set; }
            public int ImageWidth { get; set; }
            public int ImageHeight { get; set; }
            public Color ImageBackground { get; set; }
            /// <summary>
            /// This stays null until WritePdfWithTemplate assigns a generator for the duration of
            /// the library call. That happens only for non-XFA templates that set an image width.
            /// </summary>
            public IViewImageGenerator ViewImageGenerator { get; set; }
        }

        /// <summary>
        /// Plain export without a template. It checks the PRC file, builds the temporary script
        /// from the shelved data, and hands everything to CPdfLibrary. Errors are reported through
        /// ErrorMessage on the returned args, not by throwing.
        /// </summary>
        public static IOutputArgs WritePdfFile(ICadDocument inCadDoc,
                                         string inputPrcFile,
                                         string targetPdfFile,
                                         string inJavaScriptFile,
                                         PdfExportPreferences preferences,
                                         ProgressTracker progressTracker)
        {
            IOutputArgs outputArgs = new CoreOutputArgs();
            if (!File.Exists(inputPrcFile))
            {
                outputArgs.ErrorMessage = $"Cannot open PRC file {inputPrcFile}";
                return outputArgs;
            }

            // The temporary data must have been shelved as PrcShelveData before this call,
            // otherwise the cast throws. Its GuidNameMap and face maps feed both the script and
            // the library.
            var shelf = (PrcShelveData)inCadDoc.UnshelveTemporaryData();
            // The final argument, false, selects the looping animation mode in the generated
            // script.
            string jsFile = PrepareJavaScriptFile(inCadDoc, inJavaScriptFile, inputPrcFile, false, preferences, shelf);

            try
            {
                outputArgs = CPdfLibrary.WriteToPdfFile(inCadDoc, inputPrcFile, jsFile, targetPdfFile, preferences, progressTracker.CreateSubtracker(), shelf.GuidNameMap);
            }
            finally
            {
                // The temporary script is only needed during the library call, so it is deleted
                // whether or not the write succeeded.
                File.Delete(jsFile);
            }

            return outputArgs;
        }

        /// <summary>
        /// Template export runs in three tracked stages: copy the template to the target and build
        /// the core-data script, build the supporting script, then write. Early failures return
        /// args that carry only an ErrorMessage.
        /// </summary>
        public static IOutputArgs WritePdfWithTemplate(ICadDocument cadDocument,
                                                 string inputPrcFile,
                                                 string templatePdfFile,
                                                 string targetPdfFile,
                                                 string inJavaScriptFile,
                                                 string xfaDataSets,
                                                 PdfExportPreferences preferences,
                                                 ProgressTracker progressTracker)
        {
            // Three items, matching the three FinishedItem calls made along the successful path.
            progressTracker.Init(3);
            IOutputArgs outputArgs = new CoreOutputArgs();
            if (!File.Exists(templatePdfFile))
            {
                outputArgs.ErrorMessage = $"Cannot open template PDF file {templatePdfFile}";
                return outputArgs;
            }

            try
            {
                // The template is copied over any existing target. The later write works on this
                // copy, so the template file itself is left unchanged.
                File.Copy(templatePdfFile, targetPdfFile, true);
                // The object initializer clears the read-only attribute on the copy, which it may
                // have inherited from the template.
                var fileinfo = new FileInfo(targetPdfFile)
                {
                    IsReadOnly = false
                };
                File.SetCreationTime(targetPdfFile, DateTime.Now);
            }
            catch (Exception e)
            {
                outputArgs.ErrorMessage = e.Message;
                return outputArgs;
            }

            string selmevexCoreDataJavascriptString;
            IPdfAcroTemplateData acroData;

            try
            {
                progressTracker.SetStatus("Building metadata Javascript");
                // Returns null when there is no template file or no marked script. Otherwise it
                // returns the whole script text with the generated JSON in place. acroData is
                // always set, even when the result is null.
                selmevexCoreDataJavascriptString = BuildSelmevexCoreDataJavascript(preferences, cadDocument, out acroData);
                progressTracker.FinishedItem();
            }
            catch (Exception e)
            {
                // Parameter errors land here, such as a missing image parameter, malformed numbers
                // or colours, or an unknown owner body. The message includes stack traces for the
                // outer exception and any inner one.
                outputArgs.ErrorMessage = $"Error building javascript for PDF:  {e.Message} {e.StackTrace}";
                if (e.InnerException != null)
                {
                    outputArgs.ErrorMessage += $"\n\nInner Exception:  {e.InnerException.Message} {e.InnerException.StackTrace}";
                }
                return outputArgs;
            }

            progressTracker.SetStatus("Building supporting Javascript");
            // The shelved data is read again here, after the core-data script has been built.
            var shelf = (PrcShelveData)cadDocument.UnshelveTemporaryData();
            string jsFile = PrepareJavaScriptFile(cadDocument, inJavaScriptFile, inputPrcFile, true, preferences, shelf);
            progressTracker.FinishedItem();

            progressTracker.SetStatus("Preparing view images");
            try
            {
                // A generator is made only for AcroForm templates that set an image width. XFA
                // templates get their images inside the JSON built earlier, and a width of 0 means
                // no image parameters were given. The using block disposes the generator once the
                // library returns.
                using (var imageGenerator = (acroData.ImageWidth == 0 || acroData.TemplateType == ETemplateTypes.Form) ? null : new ViewImageGenerator(true, acroData.ImageWidth, acroData.ImageHeight, acroData.ImageBackground, preferences.CrossSectionCapColor, false, cadDocument))
                {
                    acroData.ViewImageGenerator = imageGenerator;

                    // An empty PRC path means the supporting script is empty too, so no GUID name
                    // map is passed to the library.
                    var guidNameMap = inputPrcFile == "" ? null : shelf.GuidNameMap;
                    outputArgs = CPdfLibrary.WritePdfWithTemplate(cadDocument, inputPrcFile, jsFile, targetPdfFile,
                    preferences, xfaDataSets, selmevexCoreDataJavascriptString, acroData, progressTracker.CreateSubtracker(), guidNameMap);
                }
            }
            finally
            {
                // The temporary script file is deleted even when the library call throws.
                File.Delete(jsFile);
            }

            progressTracker.FinishedItem();
            return outputArgs;
        }

        /// <summary>
        /// The library searches the template's scripts for the start token. Callers treat an index
        /// of -1 as "not found" and then ignore the returned contents.
        /// </summary>
        static string ReadTemplateScriptContents(string templateFile, out int scriptIndex, out bool isXfaTemplate)
        {
            return CPdfLibrary.SearchTemplateForScriptWithToken(templateFile, MagicStartToken, out scriptIndex, out isXfaTemplate);
        }

        /// <summary>
        /// Reads the template's parameter line and copies any PMI colour and 3D-view colour into
        /// the preferences. If the template has no marked script, the preferences are left
        /// unchanged.
        /// </summary>
        public static void OverridePreferencesFromPdfTemplateScript(ref PdfExportPreferences preferences)
        {
            var templateContents = ReadTemplateScriptContents(preferences.TemplateSettings.TemplateFile, out var scriptIndex, out var isXfaTemplate);
            if (scriptIndex == -1)
            {
                return;
            }

            // Skips past the token to the first character of the parameters. For example, a token
            // found at offset 10 with a length of 24 gives a start of 34. The end is the next
            // newline after that point.
            int jsonStartIndex = templateContents.IndexOf(MagicStartToken, StringComparison.Ordinal) + MagicStartToken.Length;
            int jsonEndIndex = templateContents.IndexOf("\n", jsonStartIndex, StringComparison.Ordinal);
            // Only the single parameter line is parsed here; the rest of the script is ignored.
            string jsonString = templateContents.Substring(jsonStartIndex, jsonEndIndex - jsonStartIndex);

            var jsonValues = JsonHelpers.ParseJsonParameters(jsonString);

            jsonValues.TryGetValue("data-ac-pmi-color", out var pmiColorHexStr);
            if (pmiColorHexStr != null)
            {
                // Expects "#RRGGBB" and skips the first character. For example, "#FF8000" gives
                // R=255, G=128, B=0. A shorter string throws from Substring.
                Color pcolor = Color.FromArgb(Convert.ToInt32(pmiColorHexStr.Substring(1, 2), 16),
                    Convert.ToInt32(pmiColorHexStr.Substring(3, 2), 16),
                    Convert.ToInt32(pmiColorHexStr.Substring(5, 2), 16));
                preferences.PmiColor = pcolor;
                // A colour given in the template also switches PMI colouring on, so the colour is
                // actually used.
                preferences.EnablePmiColor = true;
            }

            jsonValues.TryGetValue("data-ac-3dview-color", out var sceneColorStr);
            if (sceneColorStr != null)
            {
                Color scolor = Color.FromArgb(Convert.ToInt32(sceneColorStr.Substring(1, 2), 16),
                    Convert.ToInt32(sceneColorStr.Substring(3, 2), 16),
                    Convert.ToInt32(sceneColorStr.Substring(5, 2), 16));
                // The scene background set here later feeds the background handler written by
                // PrepareJavaScriptFile.
                preferences.SceneBackgroundColor = scolor;
            }
        }

        /// <summary>
        /// Parses the template's parameter line, generates the product JSON with
        /// PdfCadProductWriter, and returns the template script with that JSON replacing the text
        /// between the parameter line and the end token.
        /// </summary>
        static string BuildSelmevexCoreDataJavascript(PdfExportPreferences preferences, ICadDocument cadDocument, out IPdfAcroTemplateData acroData)
        {
            acroData = new PdfAcroTemplateData();
            // With no template at all, the index is set to -1 by hand, because the template search
            // is never run.
            if (preferences.TemplateSettings.TemplateFile == null)
            {
                acroData.SelmevexCoreDataJavascriptIndex = -1;
                return null;
            }

            var templateContents = ReadTemplateScriptContents(preferences.TemplateSettings.TemplateFile, out var scriptIndex, out var isXfaTemplate);
            // The template type is set before the -1 check, so callers see it even when no marked
            // script exists.
            acroData.SelmevexCoreDataJavascriptIndex = scriptIndex;
            acroData.TemplateType = isXfaTemplate ? ETemplateTypes.Form : ETemplateTypes.AcroForm;
            if (acroData.SelmevexCoreDataJavascriptIndex == -1)
            {
                return null;
            }

            int jsonStartIndex = templateContents.IndexOf(MagicStartToken, StringComparison.Ordinal) + MagicStartToken.Length;
            int jsonEndIndex = templateContents.IndexOf("\n", jsonStartIndex, StringComparison.Ordinal);
            // The end token is searched for only after the parameter line, so an earlier
            // occurrence of it cannot cut the splice short.
            int endTokenIndex = templateContents.IndexOf(MagicEndToken, jsonEndIndex, StringComparison.Ordinal);
            string jsonString = templateContents.Substring(jsonStartIndex, jsonEndIndex - jsonStartIndex);

            var jsonValues = JsonHelpers.ParseJsonParameters(jsonString);
            jsonValues.TryGetValue("data-ac-image-width", out var imageWidthStr);
            jsonValues.TryGetValue("data-ac-image-height", out var imageHeightStr);
            jsonValues.TryGetValue("data-ac-image-background", out var imageBackgroundStr);
            // The three image parameters must come together: any one alone, or any two, throws
            // ArgumentException, which WritePdfWithTemplate turns into an ErrorMessage.
            if (imageWidthStr != null || imageHeightStr != null || imageBackgroundStr != null)
            {
                if (imageWidthStr == null || imageHeightStr == null || imageBackgroundStr == null)
                    throw new ArgumentException("Missing image parameter. If any image parameter is supplied, the others must also be supplied.");
            }

            if (imageWidthStr != null)
            {
                // The width and height must be decimal integers, and the background uses the same
                // "#RRGGBB" form as the colour parameters above.
                acroData.ImageWidth = int.Parse(imageWidthStr);
                acroData.ImageHeight = int.Parse(imageHeightStr);
                acroData.ImageBackground = Color.FromArgb(Convert.ToInt32(imageBackgroundStr.Substring(1, 2), 16),
                                                            Convert.ToInt32(imageBackgroundStr.Substring(3, 2), 16),
                                                            Convert.ToInt32(imageBackgroundStr.Substring(5, 2), 16));
            }

            jsonValues.TryGetValue("data-ac-json-prettyprint", out var strPrettyprint);
            // Flags are off unless present, and when present they must be "true" or "false" in any
            // case; any other text makes bool.Parse throw.
            var prettyPrint = strPrettyprint != null && bool.Parse(strPrettyprint);

            jsonValues.TryGetValue("data-ac-format-version", out var strFormatVersion);
            // The version defaults to Version2023_1. Otherwise the number is cast directly to the
            // enum, so an unlisted number is not rejected here.
            var outputVersion = strFormatVersion == null ? PublishedDataOutputVersion.Version2023_1 : (PublishedDataOutputVersion)int.Parse(strFormatVersion);
            jsonValues.TryGetValue("data-ac-allowed-attributes", out var strallowedAttributes);
            // The raw attribute string goes to the helper even when it is null.
            var allowedAttributesForEntities = JsonHelpers.ParseAllowedAttributes(strallowedAttributes);

            jsonValues.TryGetValue("data-ac-json-requirement", out var strRequirement);
            // A comma-separated list with empty entries dropped. For example, "A,,B" gives
            // ["A","B"]. A missing parameter means ["All"].
            var jsonRequirement = strRequirement == null ? new[] { "All" } : strRequirement.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            jsonValues.TryGetValue("data-ac-json-export-associations", out var strNeedAssociations);
            var needAssociations = strNeedAssociations != null && bool.Parse(strNeedAssociations);

            jsonValues.TryGetValue("data-ac-json-export-images", out var strNeedImages);
            var needImages = strNeedImages != null && bool.Parse(strNeedImages);

            string jsonContent;
            // Images are rendered into the JSON only when an image width is given and the template
            // is XFA or image export is requested. The generator receives the raw parameter
            // strings.
            using (var imageGenerator = imageWidthStr == null || (!isXfaTemplate && !needImages) ? null : new ViewImageGenerator(true, imageWidthStr, imageHeightStr, imageBackgroundStr, preferences.CrossSectionCapColor, false, cadDocument))
            {
                // The current preferences are flattened into key/value pairs and passed to the
                // writer together with the export options parsed above.
                var productWriter = new PdfCadProductWriter(cadDocument.GetProduct(), imageGenerator, PreferenceOptionMapper.GetKeyValuePairs(preferences), needAssociations, allowedAttributesForEntities, jsonRequirement);
                using (var jsonOutputStream = new MemoryStream())
                {
                    productWriter.Write(new PdfJsonFormatter(jsonOutputStream, prettyPrint, isXfaTemplate, outputVersion), true, outputVersion);
                    // The stream is decoded as ASCII, so any byte above 0x7F becomes '?'.
                    jsonContent = System.Text.Encoding.ASCII.GetString(jsonOutputStream.ToArray());
                }
            }

            if (isXfaTemplate)
            {
                // The ampersand is escaped first. Otherwise the "&" in a later "&lt;" or "&gt;"
                // would be escaped again into "&amp;lt;".
                jsonContent = jsonContent.Replace("&", "&amp;");
                jsonContent = jsonContent.Replace("<", "&lt;");
                jsonContent = jsonContent.Replace(">", "&gt;");
            }

            // The template text is kept up to, but not including, the newline that ends the
            // parameter line. The JSON is then appended directly, and the text from the end token
            // onward follows. Anything that was between those points in the template is discarded.
            string result = templateContents.Substring(0, jsonEndIndex);
            result += jsonContent;
            string end = templateContents.Substring(endTokenIndex);
            result += end;
            return result;
        }

        /// <summary>
        /// A direct pass-through to the library, which reads the XFA datasets of the given PDF.
        /// </summary>
        public static byte[] GetXfaDatasets(string templatePdfFile)
        {
            return CPdfLibrary.GetXfaDatasets(templatePdfFile);
        }

        /// <summary>
        /// A direct pass-through to the library, which reads the XFA template of the given PDF.
        /// </summary>
        public static byte[] GetXfaTemplate(string templatePdfFile)
        {
            return CPdfLibrary.GetXfaTemplate(templatePdfFile);
        }

        /// <summary>
        /// Creates a temporary script file and returns its path. The caller owns the file and must
        /// delete it. When there is no PRC file, the file is left empty. useTemplate only chooses
        /// between once and loop playback for animations.
        /// </summary>
        public static string PrepareJavaScriptFile(ICadDocument inCadDoc,
                                             string inDefaultJavaScript,
                                             string inputPrcFile,
                                             bool useTemplate,
                                             PdfExportPreferences preferences,
                                             PrcShelveData shelveData)
        {
            // Temporary file to write final JavaScript to
            string tempJsFile = Path.GetTempFileName();

            // Path.GetTempFileName has already created the file, so an empty file is returned here
            // rather than a missing one.
            if (string.IsNullOrEmpty(inputPrcFile))
            {
                return tempJsFile;
            }

            // The writer overwrites the temporary file as UTF-8, and disposing it flushes all
            // sections before the path is returned.
            using (var javaWriter = new StreamWriter(tempJsFile, false, Encoding.UTF8))
            {
                // PMI highlighting is written only if it is enabled and at least one visible
                // annotation has associations. The Reader 11 variant refers to faces by mesh
                // index, while the other variant uses mesh colours.
                if (preferences.IncludeGdtToFaceAssociation && HasPmiAssociations(inCadDoc))
                {
                    if (preferences.OptimizeForReader11)
                    {
                        AppendJavaScriptPmiUnleashColor(javaWriter, inCadDoc, shelveData.FaceToIndexMap, preferences);
                    }
                    else
                    {
                        AppendJavaScriptPmiUnleashed(javaWriter, inCadDoc, shelveData.FaceToColorMap, preferences);
                    }
                }

                // The animation script is written only when requested and when the product has at
                // least one animation.
                if (preferences.CreateJsFileForAnimation && inCadDoc.GetProduct().Animations.Count > 0)
                {
                    AppendJavaScriptAnimations(javaWriter, inCadDoc, preferences, useTemplate, shelveData);
                }
                // This section is always attempted, but it writes nothing unless some view defines
                // an override.
                AppendJavaScriptViewColorOverrides(javaWriter, inCadDoc, shelveData.FaceToIndexMap);

                var color = preferences.SceneBackgroundColor;
                // This handler sets the canvas background on the first render event and then
                // removes itself, so the colour is applied only once.
                javaWriter.WriteLine("var myEventHdlr = new RenderEventHandler();");
                javaWriter.WriteLine("myEventHdlr.onEvent = function(event)");
                javaWriter.WriteLine("{");
                // Channels are converted from 0–255 to 0–1 with invariant formatting. For example,
                // R=128 becomes 0.5019607843137255.
                javaWriter.WriteLine($"   event.canvas.background.setColor(new Color({(color.R / 255.0).ToString(CultureInfo.InvariantCulture)}, {(color.G / 255.0).ToString(CultureInfo.InvariantCulture)}, {(color.B / 255.0).ToString(CultureInfo.InvariantCulture)}));");
                javaWriter.WriteLine("   runtime.removeEventHandler(myEventHdlr);");
                javaWriter.WriteLine("};");
                javaWriter.WriteLine("runtime.addEventHandler(myEventHdlr );");
                javaWriter.WriteLine("scene.renderMode = scene.RENDER_MODE_SOLID_OUTLINE;");
                javaWriter.WriteLine("scene.lightScheme = scene.LIGHT_MODE_CUBE;");
                // The caller's default script is appended last, after all generated sections. A
                // missing or empty path is skipped silently.
                if (!string.IsNullOrEmpty(inDefaultJavaScript) && File.Exists(inDefaultJavaScript))
                {
                    StreamToWriter(File.OpenRead(inDefaultJavaScript), javaWriter);
                }
            }
            return tempJsFile;
        }

        /// <summary>
        /// Drops the final character, which builders here always end with a trailing comma. For
        /// example, "a,b," becomes "a,b", and an empty builder gives "".
        /// </summary>
        static string RemoveLastComma(StringBuilder list)
        {
            return list.ToString(0, list.Length > 0 ? list.Length - 1 : 0);
        }

        /// <summary>
        /// Escapes a value so it can sit inside a single- or double-quoted JavaScript string
        /// literal. Null becomes the empty string.
        /// </summary>
        static string EscapeJsString(string value)
        {
            if (value == null)
            {
                return "";
            }

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '"')
                {
                    // A backslash or double quote is preceded by a backslash. For example, a"b
                    // becomes a\"b.
                    sb.Append('\\').Append(c);
                }
                else if (c < 0x20 || c == '\'' || c == '<' || c == '>' || c == '\u2028' || c == '\u2029')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets a lower bound only. For example, 0 becomes 0.005, while 0.4 and values above 1 pass
        /// through unchanged.
        /// </summary>
        static float ClampedOpacity(float opacity)
        {
            return Math.Max(opacity, 0.005f);
        }

        /// <summary>
        /// Builds one JSON array of overrides per top-level view and writes them as a single
        /// AkViewColors constructor. The array holds face colour entries ("fa", "pa", "c"),
        /// part-occurrence colour entries ("id", "c", optional "o") and part-occurrence opacity
        /// entries ("id", "o"). Nothing is written unless some override is found.
        /// </summary>
        private static void AppendJavaScriptViewColorOverrides(StreamWriter writer, ICadDocument cadDocument,
            IDictionary<CoreEntityId, int> faceToIndexMap)
        {
            ICadProduct product = cadDocument.GetProduct();
            bool hasPartBodies = product.HasPartBodies;
            bool foundOverrides = false;
            StringBuilder viewsToCreate = new StringBuilder();
            // Every top-level view gets a key, even when its array ends up empty, as long as some
            // override exists somewhere.
            foreach (INamedView view in product.TopLevelViews)
            {
                StringBuilder viewToCreate = new StringBuilder();

                foreach (KeyValuePair<ICoreFingerprint, Color4f> fingerColor in view.ColorOverride)
                {
                    // Only entity-id fingerprints are handled; other fingerprint kinds are skipped
                    // without affecting foundOverrides.
                    EntityIdFingerprint fingerprint = fingerColor.Key as EntityIdFingerprint;
                    if (fingerprint != null)
                    {
                        if (fingerprint.EntityId.EntityType == EntityType.Face)
                        {
                            var face = product.FindFaceByCoreEntityId(fingerprint.EntityId);
                            if (face != null)
                            {
                                Color4f color = fingerColor.Value;
                                // A face with no mesh index cannot be addressed in the PDF. This
                                // continue also skips the foundOverrides update below.
                                if (!faceToIndexMap.TryGetValue(fingerprint.EntityId, out var faceIndex))
                                {
                                    continue;
                                }

                                var ownerPartId = face.OwnerPartId;
                                // When the product has part bodies, "pa" holds the owning body id
                                // instead of the part id, and FindOwnerBodyId throws if no body
                                // claims the face.
                                if (hasPartBodies)
                                {
                                    ownerPartId = FindOwnerBodyId(face);
                                }

                                string faceIndexStr = faceIndex.ToString(CultureInfo.InvariantCulture);
                                string ownerPartIdStr = ownerPartId.ToString(CultureInfo.InvariantCulture);
                                string rStr = color.R.ToString(CultureInfo.InvariantCulture);
                                string gStr = color.G.ToString(CultureInfo.InvariantCulture);
                                string bStr = color.B.ToString(CultureInfo.InvariantCulture);
                                // Colour channels are written as they are stored in Color4f, with
                                // no 0–255 conversion. For example: {"fa":12,"pa":3,"c":[1,0,0]},
                                viewToCreate.Append("{\"fa\":" + faceIndexStr + ",\"pa\":" + ownerPartIdStr + ",\"c\":[" + rStr + "," + gStr + "," + bStr + "]},");
                            }
                        }
                        // This is set for every entity-id fingerprint that reaches this point,
                        // including non-face entities and faces that could not be found, which
                        // produce no entry.
                        foundOverrides = true;
                    }
                }

                // Colour overrides resolved for part occurrences; each key is expected to be an
                // ICadPartOccurrence.
                var colorOverridePartOccurrenceMap = EvaluatedNamedView.BuildNewColorOverrideMap(cadDocument, view, true);
                if (colorOverridePartOccurrenceMap != null)
                {
                    foreach (var kvp in colorOverridePartOccurrenceMap)
                    {
                        ICadPartOccurrence partOcc = (ICadPartOccurrence)kvp.Key;
                        Color4f partColor = kvp.Value;
                        // Alpha is clamped so a fully transparent part keeps a small nonzero
                        // opacity.
                        float opacity = ClampedOpacity(partColor.A);

                        string idStr = partOcc.Id.ToString(CultureInfo.InvariantCulture);
                        string rStr = partColor.R.ToString(CultureInfo.InvariantCulture);
                        string gStr = partColor.G.ToString(CultureInfo.InvariantCulture);
                        string bStr = partColor.B.ToString(CultureInfo.InvariantCulture);
                        // Opacity is written only below 1. For example, alpha 0.25 adds ,"o":0.25,
                        // while alpha 1 writes colour only.
                        string opacityStr = opacity < 1.0f ? ",\"o\":" + opacity.ToString(CultureInfo.InvariantCulture) : "";
                        viewToCreate.Append("{\"id\":" + idStr + ",\"c\":[" + rStr + "," + gStr + "," + bStr + "]" + opacityStr + "},");
                        foundOverrides = true;
                    }
                }

                // Evaluate opacity+parts
                var opacityMap = EvaluatedNamedView.BuildNewOpacityOverrideMap(cadDocument, view, true);
                // Opacity-only overrides, also keyed by part occurrence. Entries at full opacity
                // are dropped, so they add nothing and do not set foundOverrides.
                if (opacityMap != null)
                {
                    foreach (var kvp in opacityMap)
                    {
                        ICadPartOccurrence partOcc = (ICadPartOccurrence)kvp.Key;
                        float opacity = ClampedOpacity(kvp.Value);
                        if (opacity < 1.0)
                        {

                            string idStr = partOcc.Id.ToString(CultureInfo.InvariantCulture);
                            string opacityStr = opacity.ToString(CultureInfo.InvariantCulture);
                            viewToCreate.Append("{\"id\":" + idStr + ",\"o\":" + opacityStr + "},");
                            foundOverrides = true;
                        }
                    }
                }

                // Each view becomes "viewId": [entries], with the trailing comma removed from the
                // entries. For example: "7": [{"id":5,"o":0.5}],
                viewsToCreate.Append(string.Format("\"{0}\": [{1}],", view.Id, RemoveLastComma(viewToCreate)));
            }

            // With no overrides, neither the support script nor the constructor is written.
            if (!foundOverrides)
            {
                return;
            }

            writer.WriteLine("");  // Due to the way JSPP processes the file for PI, javascript comments MUST be preceded AND followed by a new line
            AppendJavascriptToWriter(writer, "ViewColorOverride.js");
            string dictionaryOfViews = RemoveLastComma(viewsToCreate);
            // For example: var viewColors = new AkViewColors({"7": [...], "9": []});
            string commandWrite = "var viewColors = new AkViewColors({" + dictionaryOfViews + "});";
            writer.WriteLine(commandWrite);
        }

        /// <summary>
        /// Returns the id of the first body in the face's owning part that contains the face's pid.
        /// It throws if no body does.
        /// </summary>
        static int FindOwnerBodyId(ICadFace face)
        {
            foreach (ICadBody candidateBody in face.OwnerPart.Bodies)
            {
                if (candidateBody.FindFaceByPid(face.FacePid) != null)
                {
                    return candidateBody.Id;
                }
            }

            throw new Exception("FindOwnerBodyId can't find pid: " + face.FacePid);
        }

        /// <summary>
        /// True when at least one non-deleted annotation has one or more associations; an empty
        /// annotation list gives false.
        /// </summary>
        static bool HasPmiAssociations(ICadDocument inCadDoc)
        {
            return inCadDoc.GetProduct().GdtAnnotationsNotDeleted.Any(pmi => pmi.GdtAssociationCount > 0);
        }

        /// <summary>
        /// Copies the whole stream as text and adds a trailing newline. Disposing the reader also
        /// disposes the stream passed in.
        /// </summary>
        public static void StreamToWriter(Stream stream, TextWriter writer)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                writer.WriteLine(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Loads a named script through PdfJsonFormatter and copies it into the writer. If no
        /// stream is found, nothing is written and no error is raised.
        /// </summary>
        public static void AppendJavascriptToWriter(TextWriter writer, string jsFileName)
        {
            Stream jsFileStream = PdfJsonFormatter.GetJavascriptStream(jsFileName);
            if (jsFileStream != null)
            {
                StreamToWriter(jsFileStream, writer);
            }
        }

        /// <summary>
        /// Writes PmiUnleashed.js and then an AkPmiUnleashed built from every non-deleted
        /// annotation that has at least one usable association. The highlight colours come from the
        /// GD&amp;T association preference.
        /// </summary>
        static void AppendJavaScriptPmiUnleashed(TextWriter writer, ICadDocument inCadDoc,
            IDictionary<CoreEntityId, Color4f> faceToColorMap, PdfExportPreferences preferences)
        {
            AppendJavascriptToWriter(writer, "PmiUnleashed.js");

            writer.WriteLine("");  // Due to the way JSPP processes the file for PI, javascript comments MUST be preceded AND followed by a new line
            StringBuilder pmiArray = new StringBuilder();
            foreach (var gdt in inCadDoc.GetProduct().GdtAnnotationsNotDeleted)
            {
                WriteGdtEntityToScriptPmiUnleashed(pmiArray, inCadDoc, gdt, faceToColorMap);
            }
            // Strips the trailing comma left by the last AkPmi entry; with no entries this gives
            // an empty array.
            writer.WriteLine($"var pmiUnleashed = new AkPmiUnleashed([{pmiArray.ToString(0, pmiArray.Length > 0 ? pmiArray.Length - 1 : 0)}]);");
            writer.WriteLine($"pmiUnleashed.highlightDiffuseColor = new Color({(preferences.GdtAssociationColor.R / 255.0).ToString(CultureInfo.InvariantCulture)}, {(preferences.GdtAssociationColor.G / 255.0).ToString(CultureInfo.InvariantCulture)}, {(preferences.GdtAssociationColor.B / 255.0).ToString(CultureInfo.InvariantCulture)});");
            // Emissive colour is half the diffuse value. For example, R=255 gives 1 for diffuse
            // and 0.5 for emissive.
            writer.WriteLine($"pmiUnleashed.highlightEmissiveColor = new Color({(preferences.GdtAssociationColor.R / 510.0).ToString(CultureInfo.InvariantCulture)}, {(preferences.GdtAssociationColor.G / 510.0).ToString(CultureInfo.InvariantCulture)}, {(preferences.GdtAssociationColor.B / 510.0).ToString(CultureInfo.InvariantCulture)});");
            writer.WriteLine("runtime.pmiUnleashed = pmiUnleashed;");
        }

        /// <summary>
        /// Appends one "new AkPmi(id,'name',[faces],[surfaces],[occurrences],[annotations])," entry
        /// for the annotation, followed by a comma. Faces carry the mesh colour ("mc") and the
        /// shown colour ("oc"); surfaces carry an id and colour; occurrences and annotations carry
        /// an id and escaped name.
        /// </summary>
        static void WriteGdtEntityToScriptPmiUnleashed(StringBuilder pmiArray, ICadDocument inCadDoc, ICadGdtAnnotation gdt,
                                               IDictionary<CoreEntityId, Color4f> faceToColorMap)
        {
            // Annotations without associations add nothing.
            if (gdt.GdtAssociationCount == 0)
            {
                return;
            }

            StringBuilder faceArray = new StringBuilder();
            StringBuilder surfaceArray = new StringBuilder();
            StringBuilder occurrenceArray = new StringBuilder();
            StringBuilder partArray = new StringBuilder();

            foreach (CoreEntityId id in gdt.GdtAssociations)
            {
                if (id.EntityType == EntityType.Face)
                {
                    // Faces missing from the colour map are skipped, so their mesh cannot be
                    // matched in the PDF.
                    if (faceToColorMap.TryGetValue(id, out Color4f meshColor))
                    {
                        Color4f originalColor = inCadDoc.GetProduct().FindFaceByCoreEntityId(id).ShownColor;
                        faceArray.Append($"{{\"mc\":[{meshColor.R.ToString(CultureInfo.InvariantCulture)},{meshColor.G.ToString(CultureInfo.InvariantCulture)},{meshColor.B.ToString(CultureInfo.InvariantCulture)}],\"oc\":[{originalColor.R.ToString(CultureInfo.InvariantCulture)},{originalColor.G.ToString(CultureInfo.InvariantCulture)},{originalColor.B.ToString(CultureInfo.InvariantCulture)}]}},");
                    }
                }
                else if (id.EntityType == EntityType.SuppGeom)
                {
                    ICadSupplementalGeometry surface = inCadDoc.GetProduct().FindEntityByCoreEntityId(id) as ICadSupplementalGeometry;
                    if (surface != null)
                    {
                        // A surface takes the colour of its first primitive group, or a default
                        // grey when it has none.
                        Color4f color = GetColor(surface.VisualRepresentation);
                        surfaceArray.Append($"{{\"id\":{surface.Id.ToString(CultureInfo.InvariantCulture)},\"oc\":[{color.R.ToString(CultureInfo.InvariantCulture)},{color.G.ToString(CultureInfo.InvariantCulture)},{color.B.ToString(CultureInfo.InvariantCulture)}]}},");
                    }
                }
                else if (id.EntityType == EntityType.ComponentOccurrence)
                {
                    var occ = inCadDoc.GetProduct().FindEntityByCoreEntityId(id) as ICadComponentOccurrence;
                    if (occ != null)
                    {
                        // Names are escaped because they are placed inside double-quoted JSON
                        // strings in the script.
                        occurrenceArray.Append($"{{\"id\":{occ.Id},\"name\":\"{EscapeJsString(occ.Name)}\"}},");
                    }
                }
                else if (id.EntityType == EntityType.Gdt)
                {
                    var gdtOcc = inCadDoc.GetProduct().FindEntityByCoreEntityId(id) as ICadGdtAnnotation;
                    if (gdtOcc != null)
                    {
                        partArray.Append($"{{\"id\":{gdtOcc.Id.ToString(CultureInfo.InvariantCulture)},\"name\":\"{EscapeJsString(gdtOcc.Name)}\"}},");
                    }
                }
            }
            // If every association was skipped, no entry is written, so the caller's array
            // contains no empty AkPmi objects.
            if (faceArray.Length > 0 || surfaceArray.Length > 0 || occurrenceArray.Length > 0 || partArray.Length > 0)
            {
                pmiArray.Append($"new AkPmi({gdt.Id},'{CoreFileUtility.SanitizeName(gdt.PublishedName)}',[{RemoveLastComma(faceArray)}],[{RemoveLastComma(surfaceArray)}],[{RemoveLastComma(occurrenceArray)}],[{RemoveLastComma(partArray)}]),");
            }
        }

        /// <summary>
        /// The Reader 11 variant of the PMI script addresses faces by mesh index. It writes a
        /// diffuse highlight colour only, with no emissive colour.
        /// </summary>
        static void AppendJavaScriptPmiUnleashColor(TextWriter writer, ICadDocument inCadDoc,
            IDictionary<CoreEntityId, int> faceToIndexMap, PdfExportPreferences preferences)
        {
            AppendJavascriptToWriter(writer, "PmiUnleashColor.js");

            writer.WriteLine("");  // Due to the way JSPP processes the file for PI, javascript comments MUST be preceded AND followed by a new line
            StringBuilder pmiArray = new StringBuilder();
            foreach (var gdt in inCadDoc.GetProduct().GdtAnnotationsNotDeleted)
            {
                WriteGdtEntityToScriptPmiUnleashColor(pmiArray, inCadDoc, gdt, faceToIndexMap);
            }
            writer.WriteLine($"var pmiUnleashed = new AkPmiUnleashColor([{pmiArray.ToString(0, pmiArray.Length > 0 ? pmiArray.Length - 1 : 0)}]);");
            writer.WriteLine($"pmiUnleashed.highlightDiffuseColor = new Color({(preferences.GdtAssociationColor.R / 255.0).ToString(CultureInfo.InvariantCulture)}, {(preferences.GdtAssociationColor.G / 255.0).ToString(CultureInfo.InvariantCulture)}, {(preferences.GdtAssociationColor.B / 255.0).ToString(CultureInfo.InvariantCulture)});");
            writer.WriteLine("runtime.pmiUnleashed = pmiUnleashed;");
        }

        /// <summary>
        /// Like the mesh-colour variant, but each face entry is {"index","occIds"}. Surfaces may
        /// carry the id of their occurrence's parent, parts are added to the occurrence list, and
        /// annotation entries hold only an id.
        /// </summary>
        static void WriteGdtEntityToScriptPmiUnleashColor(StringBuilder pmiArray, ICadDocument inCadDoc, ICadGdtAnnotation gdt, IDictionary<CoreEntityId, int> faceToIndexMap)
        {
            if (gdt.GdtAssociationCount == 0)
            {
                return;
            }

            // This flag decides whether a face's occIds hold its single owning body id or the ids
            // of all part occurrences that contain it.
            bool hasPartBodies = inCadDoc.GetProduct().HasPartBodies;

            StringBuilder faceArray = new StringBuilder();
            StringBuilder surfaceArray = new StringBuilder();
            StringBuilder occurrenceArray = new StringBuilder();
            StringBuilder partArray = new StringBuilder();

            foreach (CoreEntityId id in gdt.GdtAssociations)
            {
                if (id.EntityType == EntityType.Face)
                {
                    if (faceToIndexMap.TryGetValue(id, out int index))
                    {
                        string occIds;
                        if (hasPartBodies)
                        {
                            // With part bodies, occIds is a one-element array. For example, body 4
                            // gives "[4]".
                            occIds = GetBodyOccurrenceIds(FindOwnerBodyId(inCadDoc.GetProduct().FindFaceByCoreEntityId(id)));
                        }
                        else
                        {
                            // Without part bodies, occIds lists every part occurrence of the face.
                            // For example, occurrences 2 and 9 give "[2,9]".
                            occIds = GetPartOccurrenceIds(inCadDoc.GetProduct().FindFacePartOccurrencesByCoreEntityId(id));
                        }
                        faceArray.Append($"{{\"index\":{index},\"occIds\":{occIds}}},");
                    }
                }
                else if (id.EntityType == EntityType.SuppGeom)
                {
                    var entity = inCadDoc.GetProduct().FindEntityByCoreEntityId(id);
                    // A supplemental-geometry id may resolve either to the geometry itself or to
                    // one of its occurrences. The occurrence form adds "occId", taken from the
                    // occurrence's parent.
                    if (entity is ICadSupplementalGeometry surface)
                    {
                        surfaceArray.Append($"{{\"id\":{surface.Id.ToString(CultureInfo.InvariantCulture)}}},");
                    }
                    else if (entity is ICadSupplementalGeometryOccurrence surfaceOcc)
                    {
                        surfaceArray.Append($"{{\"id\":{surfaceOcc.SupplementalGeometry.Id.ToString(CultureInfo.InvariantCulture)},\"occId\":{surfaceOcc.Parent.Id.ToString(CultureInfo.InvariantCulture)}}},");
                    }
                }
                else if (id.EntityType == EntityType.ComponentOccurrence)
                {
                    var occ = inCadDoc.GetProduct().FindEntityByCoreEntityId(id) as ICadComponentOccurrence;
                    if (occ != null)
                    {
                        occurrenceArray.Append($"{{\"id\":{occ.Id},\"name\":\"{EscapeJsString(occ.Name)}\"}},");
                    }
                }
                else if (id.EntityType == EntityType.Part)
                {
                    // Parts share the occurrence array and its {"id","name"} shape with component
                    // occurrences.
                    var part = inCadDoc.GetProduct().FindEntityByCoreEntityId(id) as ICadPart;
                    occurrenceArray.Append($"{{\"id\":{part.Id},\"name\":\"{EscapeJsString(part.Name)}\"}},");
                }
                else if (id.EntityType == EntityType.Gdt)
                {
                    var gdtOcc = inCadDoc.GetProduct().FindEntityByCoreEntityId(id) as ICadGdtAnnotation;
                    if (gdtOcc != null)
                    {
                        // Annotation associations are written as ids only in this variant.
                        partArray.Append($"{{\"id\":{gdtOcc.Id.ToString(CultureInfo.InvariantCulture)}}},");
                    }
                }
            }
            // Each of the four arrays loses its trailing comma the same way RemoveLastComma does,
            // before being embedded.
            if (faceArray.Length > 0 || surfaceArray.Length > 0 || occurrenceArray.Length > 0 || partArray.Length > 0)
            {
                pmiArray.Append($"new AkPmi({gdt.Id},'{CoreFileUtility.SanitizeName(gdt.PublishedName)}',[{faceArray.ToString(0, faceArray.Length > 0 ? faceArray.Length - 1 : 0)}],[{surfaceArray.ToString(0, surfaceArray.Length > 0 ? surfaceArray.Length - 1 : 0)}],[{occurrenceArray.ToString(0, occurrenceArray.Length > 0 ? occurrenceArray.Length - 1 : 0)}],[{partArray.ToString(0, partArray.Length > 0 ? partArray.Length - 1 : 0)}]),");
            }
        }

        /// <summary>
        /// Formats occurrence ids as a JavaScript array literal. For example, ids 2 and 9 give
        /// "[2,9]", and no occurrences gives "[]".
        /// </summary>
        static string GetPartOccurrenceIds(IEnumerable<ICadComponentOccurrence> partOccs)
        {
            StringBuilder ids = new StringBuilder();
            foreach (ICadComponentOccurrence partOcc in partOccs)
            {
                ids.Append(partOcc.Id.ToString() + ",");
            }
            if (ids.Length > 0)
                ids.Remove(ids.Length - 1, 1);
            return "[" + ids + "]";
        }

        /// <summary>
        /// Always a one-element array. For example, body 7 gives "[7]".
        /// </summary>
        static string GetBodyOccurrenceIds(int bodyId)
        {
            StringBuilder ids = new StringBuilder();
            ids.Append(bodyId);
            return "[" + ids + "]";
        }

        /// <summary>
        /// Returns the colour of the first primitive group only. With no groups, it returns a light
        /// grey of 0.7 on every channel.
        /// </summary>
        static Color4f GetColor(Primitives primitives)
        {
            foreach (PrimitiveGroup group in primitives.PrimitiveGroups)
            {
                return group.Color;
            }

            return new Color4f(0.7f, 0.7f, 0.7f);
        }

        /// <summary>
        /// Writes JsAnimate.js, then one AnimationSequence per product animation, collected into
        /// workSteps. It finishes with the frame rate and an AKAnimation that plays once for
        /// templates and loops otherwise.
        /// </summary>
        static void AppendJavaScriptAnimations(TextWriter writer, ICadDocument inCadDoc, PdfExportPreferences preferences, bool useTemplate, PrcShelveData shelveData)
        {
            AppendJavascriptToWriter(writer, "JsAnimate.js");

            // Both maps link each entity used in any frame, whether through placement, hiding or
            // showing, to its GUID names in the PRC. The per-frame lookups below depend on every
            // such entity being present.
            var uniqueNamesForHiders = GetUniqueNamesForHiders(inCadDoc, shelveData.GuidNameMap);

            var uniqueNamesForMovers = GetUniqueNamesForMovers(inCadDoc, shelveData.GuidNameMap);

            var viewNames = new Dictionary<string, bool>();
            foreach (var namedView in inCadDoc.GetProduct().Views)
            {
                CoreFileUtility.SanitizeViewName(viewNames, namedView.PublishedName);
            }

            // workSteps must exist before the sequences are written, because each sequence pushes
            // itself onto it at the end.
            writer.WriteLine("var workSteps = new WorkSteps();");
            foreach (IEvaluatedAnimationSequence sequence in inCadDoc.GetProduct().Animations)
            {
                WriteAnimationSequence(writer, sequence, uniqueNamesForHiders, uniqueNamesForMovers);
            }
            writer.WriteLine("var fps = " + preferences.FpsForAnimation + ";");
            // Template output plays the animation once; plain output loops it.
            if (useTemplate)
            {
                writer.WriteLine("var theAnimation = new AKAnimation(\"myName\", \"once\", workSteps, fps);");
            }
            else
            {
                writer.WriteLine("var theAnimation = new AKAnimation(\"myName\", \"loop\", workSteps, fps);");
            }
        }

        /// <summary>
        /// Emits one JavaScript block per frame that has an original view. Each block holds the
        /// moved placements, the entities newly hidden and shown, and a NamedView built from the
        /// frame's camera. Unchanged placements and already-hidden entities are left out by
        /// comparing against the previous emitted frame.
        /// </summary>
        static void WriteAnimationSequence(TextWriter writer, IEvaluatedAnimationSequence sequence,
                                                 IDictionary<ICadEntity, List<string>> occurrence2GuidNameHiders,
                                                 IDictionary<ICadEntity, List<string>> occurrence2GuidNameMovers)
        {
            writer.WriteLine("var animSeq = new AnimationSequence( '" + CoreFileUtility.SanitizeName(sequence.Name) + "', '" + sequence.Id.ToString() + "');");
            IEvaluatedAnimationFrame prevStep = null;
            // prevStep tracks the last emitted frame, not the previous index. A skipped frame
            // therefore does not reset the comparison.
            for (int frameIndex = 0; frameIndex < sequence.FrameCount; frameIndex++)
            {
                IEvaluatedAnimationFrame animStep = sequence[frameIndex];
                // Frames without an original view produce no step and do not update prevStep.
                if (animStep.OriginalView == null)
                {
                    continue;
                }

                writer.WriteLine("{");

                ICameraSettings cameraSettings = animStep.CameraSettings;
                string viewName = "'" + CoreFileUtility.SanitizeAnimationViewName(animStep.OriginalView.PublishedName, animStep.OriginalView.Id) + "'";
                // Camera position and target distance are scaled by 1000, the same factor
                // MatrixToString applies to translations. Direction vectors are left unscaled.
                string camPositionStr = "new Vector3(" + cameraSettings.Position.Scale(1000.0).ToCommaSeparatedStringOfFloats() + ")";
                string camUpVectorStr = "new Vector3(" + cameraSettings.UpVector.ToCommaSeparatedStringOfFloats() + ")";
                string camViewDir = "new Vector3(" + cameraSettings.ViewDirection.ToCommaSeparatedStringOfFloats() + ")";
                string camTargetDist = ((float)(cameraSettings.TargetDistance * 1000)).ToString(CultureInfo.InvariantCulture);
                string camWindowWidth, camProjectionMode;
                if (animStep.CameraSettings.Projection == EViewProjectionMode.Orthographic)
                {
                    // An orthographic width is WindowSize × 2 × 1.01 × 1.562258 × 1000. For
                    // example, a WindowSize of 0.1 gives about 315.58. Perspective views write 0.
                    camWindowWidth = ((float)(cameraSettings.WindowSize * 2.0 * 1.01f * 1.562258f * 1000)).ToString(CultureInfo.InvariantCulture);
                    camProjectionMode = "'orthographic'";
                }
                else
                {
                    camWindowWidth = "0";
                    camProjectionMode = "'perspective'";
                }
                // Built once per frame and used as the last argument of the step constructor
                // below.
                string nextNamedViewStr = string.Format(CultureInfo.InvariantCulture, "new NamedView({0}, {1}, {2}, {3}, {4}, {5}, {6})", viewName, camPositionStr, camUpVectorStr, camViewDir, camTargetDist, camWindowWidth, camProjectionMode);

                writer.WriteLine("var pd = new Array();");
                foreach (OccurrenceFullMatrixDetails placement in animStep.PlacementData)
                {
                    // The first emitted frame writes every placement. Later frames skip an
                    // occurrence whose from, to and coordinate systems all match the previous
                    // emitted frame.
                    if (IsPlacementSameAsPreviousStep(placement, prevStep))
                    {
                        continue;
                    }

                    // One occurrence can map to several PRC names, so a push is written for each
                    // name. The emitted code pushes only when gnbn returns a value.
                    foreach (string guidName in occurrence2GuidNameMovers[placement.Occurrence])
                    {
                        writer.Write("var pn = gnbn(\"");
                        writer.Write(EscapeJsString(guidName));
                        writer.WriteLine("\");");
                        writer.WriteLine("if (pn) pd.push(new OFMD(pn, " + MatrixArray(placement) + "));");
                    }
                }

                writer.WriteLine("var o2h = new Array();");
                writer.WriteLine("var o2s = new Array();");

                // Hide and show lists are written only from the second emitted frame onward,
                // because both checks require prevStep.
                if (animStep.EntityIdsToHide != null && prevStep != null)
                {
                    foreach (ICadEntity entity in animStep.EntitiesToHide)
                    {
                        if (entity == null)
                        {
                            continue;
                        }

                        // An entity already hidden in the previous emitted frame is not hidden
                        // again.
                        if (prevStep.EntitiesToHide.Contains(entity))
                        {
                            continue;
                        }

                        foreach (string guidName in occurrence2GuidNameHiders[entity])
                        {
                            writer.WriteLine("var hn = gnbn(\"" + EscapeJsString(guidName) + "\");");
                            writer.WriteLine("if (hn) o2h.push(hn);");
                        }
                    }
                }
                // Unlike hiding, shows are not compared with the previous frame, so every listed
                // entity is pushed each time.
                if (animStep.EntityIdsToShow != null && prevStep != null)
                {
                    foreach (ICadEntity entity in animStep.EntitiesToShow)
                    {
                        if (entity != null)
                        {
                            foreach (string guidName in occurrence2GuidNameHiders[entity])
                            {
                                writer.WriteLine("var sn = gnbn(\"" + EscapeJsString(guidName) + "\");");
                                writer.WriteLine("if (sn) o2s.push(sn);");
                            }
                        }
                    }
                }

                // The step is created with its time, the placement array, the hide and show
                // arrays, and the view. All numbers use invariant formatting, so the decimal
                // separator is always '.'.
                writer.WriteLine("animSeq.getAnimationSteps().push(new EvaluatedAnimationStep(" + animStep.Time.ToString(CultureInfo.InvariantCulture) + ", pd, o2h, o2s, " + nextNamedViewStr + "));");
                prevStep = animStep;
                writer.WriteLine("}");
            }
            writer.WriteLine("workSteps.getWorkSteps().push(animSeq);");
        }

        /// <summary>
        /// Formats a matrix with its translation scaled by 1000 on a copy, leaving the input
        /// unchanged. The identity gives "[]"; anything else gives "[...]" with all floats
        /// comma-separated.
        /// </summary>
        static string MatrixToString(Matrix4x4 matrix)
        {
            Matrix4x4 mat = new Matrix4x4();
            mat.Set(matrix);
            mat.SetTranslate(matrix.GetTranslate().Scale(1000.0));

            StringBuilder builder = new StringBuilder();
            builder.Append("[");
            // The identity test runs after scaling. A translation of 0.0005 becomes 0.5 and is
            // written out in full.
            if (!mat.IsIdentity())
            {
                builder.Append(mat.ToCommaSeparatedStringOfFloats());
            }
            builder.Append("]");
            return builder.ToString();
        }

        /// <summary>
        /// Packs four matrices in a fixed order: from placement, to placement, from coordinate
        /// system, and the occurrence's instance transform. The script reads them by position, as
        /// in [[...],[...],[],[...]].
        /// </summary>
        static string MatrixArray(OccurrenceFullMatrixDetails placementDetails)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[");
            builder.Append(MatrixToString(placementDetails.PlacementFrom.Placement));
            builder.Append(",");
            builder.Append(MatrixToString(placementDetails.PlacementTo.Placement));
            builder.Append(",");
            builder.Append(MatrixToString(placementDetails.PlacementFrom.CoordinateSystem));
            builder.Append(",");
            builder.Append(MatrixToString(placementDetails.Occurrence.InstanceTransform));
            builder.Append("]");

            return builder.ToString();
        }

        /// <summary>
        /// True only when the previous frame has placement data for the same occurrence with equal
        /// from, to, and both coordinate systems.
        /// </summary>
        private static bool IsPlacementSameAsPreviousStep(OccurrenceFullMatrixDetails placementDetails,
                                                          IEvaluatedAnimationFrame previousFrame)
        {
            // With no previous frame, every placement counts as changed, so the first step writes
            // all of them.
            if (previousFrame == null)
            {
                return false;
            }

            var previousPlacement = FindPlacementDetailsInStep(previousFrame, placementDetails.Occurrence);
            if (previousPlacement == null)
            {
                return false;
            }

            // Equality is checked on the placement objects first and then on each coordinate
            // system. The first mismatch returns false.
            if (!previousPlacement.PlacementFrom.Equals(placementDetails.PlacementFrom))
            {
                return false;
            }

            if (!previousPlacement.PlacementTo.Equals(placementDetails.PlacementTo))
            {
                return false;
            }
            if (!previousPlacement.PlacementFrom.CoordinateSystem.Equals(placementDetails.PlacementFrom.CoordinateSystem))
            {
                return false;
            }
            if (!previousPlacement.PlacementTo.CoordinateSystem.Equals(placementDetails.PlacementTo.CoordinateSystem))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first placement whose occurrence is the same instance, compared by reference
        /// because the operands are interface-typed. It returns null when the frame does not move
        /// that occurrence.
        /// </summary>
        private static OccurrenceFullMatrixDetails FindPlacementDetailsInStep(IEvaluatedAnimationFrame frame,
                                                                              ICadComponentOccurrence occurrence)
        {
            return frame.PlacementData.FirstOrDefault(placementDetails => placementDetails.Occurrence == occurrence);
        }

        /// <summary>
        /// Collects the entities from every frame's placements, hides and shows, in first-seen
        /// order. It looks up their GUID names and pairs each entity with the names at the same
        /// index.
        /// </summary>
        private static Dictionary<ICadEntity, List<string>> GetUniqueNamesForMovers(ICadDocument inCadDoc,
                                                                                    PrcGuidNameMap guidNameMap)
        {
            var occurrencesInAnimations = new List<ICadEntity>();
            foreach (IEvaluatedAnimationSequence sequence in inCadDoc.GetProduct().Animations)
            {
                foreach (IEvaluatedAnimationFrame frame in sequence)
                {
                    // Each batch skips entities already in the list, so the list records each
                    // entity on its first appearance.
                    occurrencesInAnimations.AddRange(frame.PlacementData.Where(placementDetails => !occurrencesInAnimations.Contains(placementDetails.Occurrence)).Select(placementDetails => placementDetails.Occurrence));
                    occurrencesInAnimations.AddRange(frame.EntitiesToHide.Where(entity => !occurrencesInAnimations.Contains(entity)));
                    occurrencesInAnimations.AddRange(frame.EntitiesToShow.Where(entity => !occurrencesInAnimations.Contains(entity)));
                }
            }

            // The lookup returns one list per entity, in the same order, and the loop below relies
            // on that order.
            var occurrence2GuidName = LookupUniqueGuidNamesForPdf(inCadDoc, occurrencesInAnimations, guidNameMap);

            var occurrence2NameMap = new Dictionary<ICadEntity, List<string>>();
            for (int i = 0; i < occurrencesInAnimations.Count; i++)
            {
                // Dictionary.Add throws if the same entity appears twice in the list.
                occurrence2NameMap.Add(occurrencesInAnimations[i], occurrence2GuidName[i]);
            }
            return occurrence2NameMap;
        }

        /// <summary>
        /// Builds the map consulted for hidden and shown entities, using the same collection and
        /// pairing steps as GetUniqueNamesForMovers.
        /// </summary>
        private static Dictionary<ICadEntity, List<string>> GetUniqueNamesForHiders(ICadDocument inCadDoc,
                                                                                   PrcGuidNameMap guidNameMap)
        {
            var occurrencesInAnimations = new List<ICadEntity>();
            foreach (IEvaluatedAnimationSequence sequence in inCadDoc.GetProduct().Animations)
            {
                foreach (IEvaluatedAnimationFrame frame in sequence)
                {
                    occurrencesInAnimations.AddRange(frame.PlacementData.Where(placementDetails => !occurrencesInAnimations.Contains(placementDetails.Occurrence)).Select(placementDetails => placementDetails.Occurrence));
                    occurrencesInAnimations.AddRange(frame.EntitiesToHide.Where(entity => !occurrencesInAnimations.Contains(entity)));
                    occurrencesInAnimations.AddRange(frame.EntitiesToShow.Where(entity => !occurrencesInAnimations.Contains(entity)));
                }
            }

            var occurrence2GuidName = LookupUniqueGuidNamesForPdf(inCadDoc, occurrencesInAnimations, guidNameMap);

            var occurrence2NameMap = new Dictionary<ICadEntity, List<string>>();
            for (int i = 0; i < occurrencesInAnimations.Count; i++)
            {
                occurrence2NameMap.Add(occurrencesInAnimations[i], occurrence2GuidName[i]);
            }
            return occurrence2NameMap;
        }

        /// <summary>
        /// Returns a list parallel to the input: element i holds the names from a Normal-type
        /// lookup for entity i.
        /// </summary>
        static List<List<string>> LookupUniqueGuidNamesForPdf(ICadDocument inCadDoc, List<ICadEntity> occurrencesInAnimations, PrcGuidNameMap guidNameMap)
        {
            List<List<string>> guidNames = new List<List<string>>();
            foreach (ICadEntity occ in occurrencesInAnimations)
            {
                guidNames.Add(guidNameMap.LookupEntityGuidName(occ, GuidLookupType.Normal));
            }
            return guidNames;
        }
    }
}
