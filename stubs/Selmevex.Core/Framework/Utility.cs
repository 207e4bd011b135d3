// Stand-in for the Selmevex Core host's utility library (host program, not part of this repository).

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
        public static void DeleteTemporaryFileWithRetry(string path)
        {
            throw new NotImplementedException("J8");
        }

        public static string SanitizeName(string name)
        {
            throw new NotImplementedException("J1");
        }

        public static string SanitizeViewName(Dictionary<string, bool> existingNames, string name)
        {
            throw new NotImplementedException("J1");
        }

        public static string SanitizeAnimationViewName(string name, int viewId)
        {
            throw new NotImplementedException("J1");
        }
    }

    /// <summary>
    /// Image helpers.
    /// </summary>
    public static class ImageHelpers
    {
        public static byte[] GetBytes(Image image, ImageFormat format)
        {
            throw new NotImplementedException("J8");
        }

        public static string BitmapToBase64(Image image, ImageFormat format)
        {
            throw new NotImplementedException("J3");
        }
    }

    /// <summary>
    /// Several file names passed as one string.
    /// </summary>
    public static class MultiFilenameHelpers
    {
        public static bool IsMultiFileEncodedString(string text)
        {
            throw new NotImplementedException("J8");
        }

        public static List<string> DecodeMultipleFilenames(string text)
        {
            throw new NotImplementedException("J8");
        }
    }

    /// <summary>
    /// Where the third-party libraries and their fonts are installed.
    /// </summary>
    public class DynamicThirdPartyPathUpdater
    {
        public void Update()
        {
            throw new NotImplementedException("J8");
        }

        public string GetCompletePdfLibraryFontPath()
        {
            throw new NotImplementedException("J8");
        }

        public string GetCompletePdfLibraryFontCMapPath()
        {
            throw new NotImplementedException("J8");
        }

        public string GetCompletePdfLibrarySdkPath()
        {
            throw new NotImplementedException("J8");
        }
    }

    /// <summary>
    /// Relative paths in settings.
    /// </summary>
    public static class RelativePathHelper
    {
        public static string GetAbsolutePath(string path, ref bool isRelativePath)
        {
            throw new NotImplementedException("J13");
        }

        public static string GetRelativePath(string path)
        {
            throw new NotImplementedException("J13");
        }
    }

    /// <summary>
    /// Replaces preprocessor variables in paths.
    /// </summary>
    public class ScriptPreprocessor
    {
        public ScriptPreprocessor(IDictionary<string, string> variables)
        {
        }

        public string Process(string text)
        {
            throw new NotImplementedException("J13");
        }
    }

    /// <summary>
    /// Minimal CSV writing.
    /// </summary>
    public static class CsvLite
    {
        public static string Escape(string value)
        {
            throw new NotImplementedException("J11");
        }
    }

    /// <summary>
    /// File name helpers.
    /// </summary>
    public static class NameHelpers
    {
        public static string MakeValidFileName(string name)
        {
            throw new NotImplementedException("J3");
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
        public FileAttachments(IEnumerable<string> files, bool checkFileExists)
        {
            throw new NotImplementedException("J14");
        }

        public IEnumerable<string> Files { get; }
    }
}
