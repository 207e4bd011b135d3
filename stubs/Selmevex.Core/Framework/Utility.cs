// Stand-in for the Selmevex Core host's utility library (host program, not part of this repository).

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The result of an import, export or other operation.
    /// </summary>
    public interface IOutputArgs
    {
        bool Success { get; set; }
        string ErrorMessage { get; set; }

        /// <summary>
        /// Merges this result into the target: a failure fails the target and its message is added.
        /// </summary>
        void MergeResult(IOutputArgs target);
    }

    /// <summary>
    /// The plain result of an operation; it fails until Success is set.
    /// </summary>
    public class CoreOutputArgs : IOutputArgs
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; } = "";

        public void MergeResult(IOutputArgs target)
        {
            target.Success = target.Success && Success;
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                target.ErrorMessage = string.IsNullOrEmpty(target.ErrorMessage) ? ErrorMessage : target.ErrorMessage + "\n" + ErrorMessage;
            }
        }
    }

    /// <summary>
    /// Tracks the progress of a task made of items, each of which may have its own subtracker;
    /// the host shows it, this stand-in has nothing to show it on.
    /// </summary>
    public class ProgressTracker
    {
        public void Init(int itemCount)
        {
        }

        public void SetStatus(string status)
        {
        }

        public void FinishedItem()
        {
        }

        public ProgressTracker CreateSubtracker()
        {
            return new ProgressTracker();
        }
    }

    /// <summary>
    /// A map from a key to a list of values.
    /// </summary>
    public class ListMap<TKey, TValue> : Dictionary<TKey, List<TValue>>
    {
        public ListMap(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// Adds a value to the key's list.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (!TryGetValue(key, out var list))
            {
                list = new List<TValue>();
                this[key] = list;
            }
            list.Add(value);
        }

        /// <summary>
        /// Gets the key's list, or null.
        /// </summary>
        public List<TValue> GetList(TKey key)
        {
            return TryGetValue(key, out var list) ? list : null;
        }
    }

    /// <summary>
    /// Which components a setting reaches.
    /// </summary>
    public enum EScope
    {
        None,
        TopLevel,
        Local,
        All,
        ProcessPlans
    }

    /// <summary>
    /// Units of length.
    /// </summary>
    public enum ELengthUnit
    {
        Millimeter,
        Centimeter,
        Meter,
        Inch,
        Foot
    }

    /// <summary>
    /// Versions of the published data schema.
    /// </summary>
    public enum PublishedDataOutputVersion
    {
        Original,
        Version_2_0,
        July2015JsApiSupport,
        RaceTrak,
        Version2023_1
    }

    /// <summary>
    /// Words with a reserved meaning in settings.
    /// </summary>
    public static class ReservedWords
    {
        /// <summary>
        /// Stands for the PDF made of the template and the 3D content in a list of embedded files.
        /// </summary>
        public const string Pdf3DAndTemplateContentFile = "<Pdf3DAndTemplateContent>";
    }

    /// <summary>
    /// Facts about the running application.
    /// </summary>
    public static class ApplicationInfo
    {
        public static string AppVersionText => typeof(ApplicationInfo).Assembly.GetName().Version.ToString();

        public static string GetSelmevexCoreTempDirectoryPath()
        {
            return Path.GetTempPath();
        }
    }

    /// <summary>
    /// File helpers.
    /// </summary>
    public static class CoreFileUtility
    {
        /// <summary>
        /// Deletes a temporary file, trying again a few times while it is still in use.
        /// </summary>
        public static void DeleteTemporaryFileWithRetry(string path)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Delete(path);
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Makes a name fit in a quoted script string: quotes, backslashes and control characters become '_'.
        /// </summary>
        public static string SanitizeName(string name)
        {
            return new string((name ?? "").Select(c => c == '\'' || c == '"' || c == '\\' || char.IsControl(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Sanitizes a view name and makes it unique among the names given so far (appending 1, 2, ...), and records it.
        /// </summary>
        public static string SanitizeViewName(Dictionary<string, bool> existingNames, string name)
        {
            var sanitized = SanitizeName(name);
            var unique = sanitized;
            for (var i = 1; existingNames.ContainsKey(unique); i++)
            {
                unique = sanitized + i.ToString(CultureInfo.InvariantCulture);
            }
            existingNames[unique] = true;
            return unique;
        }

        /// <summary>
        /// Gives the name of an animation's view: the sanitized name with the view's id.
        /// </summary>
        public static string SanitizeAnimationViewName(string name, int viewId)
        {
            return SanitizeName(name) + "_" + viewId.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Image helpers.
    /// </summary>
    public static class ImageHelpers
    {
        /// <summary>
        /// Gets an image encoded in the given format.
        /// </summary>
        public static byte[] GetBytes(Image image, ImageFormat format)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, format);
                return stream.ToArray();
            }
        }

        public static string BitmapToBase64(Image image, ImageFormat format)
        {
            return Convert.ToBase64String(GetBytes(image, format));
        }
    }

    /// <summary>
    /// Several file names passed as one string: the names joined by '|', which Windows file names cannot hold.
    /// </summary>
    public static class MultiFilenameHelpers
    {
        private const char Separator = '|';

        public static bool IsMultiFileEncodedString(string text)
        {
            return text.IndexOf(Separator) >= 0;
        }

        public static List<string> DecodeMultipleFilenames(string text)
        {
            return text.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    /// <summary>
    /// Where the third-party libraries and their fonts are installed: on this machine the PDF library lies
    /// beside the application, its fonts are the system's and its CMaps poppler's (Debian's poppler-data), or the
    /// font folder when poppler-data is not installed.
    /// </summary>
    public class DynamicThirdPartyPathUpdater
    {
        private string fontPath;
        private string fontCMapPath;
        private string sdkPath;

        /// <summary>
        /// Finds the current install folders.
        /// </summary>
        public void Update()
        {
            fontPath = "/usr/share/fonts";
            fontCMapPath = Directory.Exists("/usr/share/poppler/cMap") ? "/usr/share/poppler/cMap" : fontPath;
            sdkPath = AppDomain.CurrentDomain.BaseDirectory;
        }

        public string GetCompletePdfLibraryFontPath()
        {
            return fontPath;
        }

        public string GetCompletePdfLibraryFontCMapPath()
        {
            return fontCMapPath;
        }

        public string GetCompletePdfLibrarySdkPath()
        {
            return sdkPath;
        }
    }

    /// <summary>
    /// Relative paths in settings.
    /// </summary>
    public static class RelativePathHelper
    {
        /// <summary>
        /// Gets the full path; a relative path is taken from the current directory.
        /// </summary>
        public static string GetAbsolutePath(string path, ref bool isRelativePath)
        {
            isRelativePath = !Path.IsPathRooted(path);
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Gets the path relative to the current directory.
        /// </summary>
        public static string GetRelativePath(string path)
        {
            var directory = new Uri(Path.GetFullPath(Environment.CurrentDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var relative = directory.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString();
            return Uri.UnescapeDataString(relative).Replace('/', Path.DirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Replaces preprocessor variables in paths.
    /// </summary>
    public class ScriptPreprocessor
    {
        private readonly IDictionary<string, string> variables;

        public ScriptPreprocessor(IDictionary<string, string> variables)
        {
            this.variables = variables;
        }

        /// <summary>
        /// Replaces each $(Name) of a variable by its value; null stays null.
        /// </summary>
        public string Process(string text)
        {
            foreach (var variable in variables)
            {
                text = text?.Replace("$(" + variable.Key + ")", variable.Value);
            }
            return text;
        }
    }

    /// <summary>
    /// Minimal CSV writing.
    /// </summary>
    public static class CsvLite
    {
        /// <summary>
        /// Gives a value as a CSV cell: quoted, with doubled quotes, when it holds a comma, a quote or a line break.
        /// </summary>
        public static string Escape(string value)
        {
            if (value == null || value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value ?? "";
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// File name helpers.
    /// </summary>
    public static class NameHelpers
    {
        /// <summary>
        /// Replaces the characters a file name may not hold (on any system) with '_'.
        /// </summary>
        public static string MakeValidFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*");
            return new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        }
    }

    /// <summary>
    /// Parses the JSON parameters of a template's data script.
    /// </summary>
    public static class JsonHelpers
    {
        /// <summary>
        /// Parses a JSON object into its property names and their values as JavaScript text
        /// (true, 200, an array as its comma-separated items).
        /// </summary>
        public static Dictionary<string, string> ParseJsonParameters(string json)
        {
            var parsed = (Jint.Native.Object.ObjectInstance)new Jint.Native.Json.JsonParser(new Jint.Engine()).Parse(json);
            return parsed.GetOwnProperties().ToDictionary(p => p.Key.ToString(), p => Jint.Runtime.TypeConverter.ToString(p.Value.Value));
        }

        /// <summary>
        /// Splits a comma-separated list of attribute names; null when no list is given (all attributes allowed).
        /// </summary>
        public static IEnumerable<string> ParseAllowedAttributes(string text)
        {
            return text?.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
        }
    }

    /// <summary>
    /// Files attached to a published PDF.
    /// </summary>
    public class FileAttachments
    {
        /// <summary>
        /// Takes the files; when asked, a file that does not exist is refused.
        /// </summary>
        public FileAttachments(IEnumerable<string> files, bool checkFileExists)
        {
            Files = files.ToList();
            var missing = checkFileExists ? Files.FirstOrDefault(file => !File.Exists(file)) : null;
            if (missing != null)
            {
                throw new FileNotFoundException($"The attached file '{missing}' does not exist.", missing);
            }
        }

        public IEnumerable<string> Files { get; }
    }
}
