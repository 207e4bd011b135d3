// Stand-in for smaller parts of the Selmevex Core host framework (host program, not part of this repository).

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Identifies an entity across documents.
    /// </summary>
    public interface ICoreFingerprint
    {
    }

    /// <summary>
    /// A fingerprint by entity id.
    /// </summary>
    public class EntityIdFingerprint : ICoreFingerprint
    {
        public EntityIdFingerprint(CoreEntityId entityId)
        {
            EntityId = entityId;
        }

        public CoreEntityId EntityId { get; }
    }
}

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// Point styles.
    /// </summary>
    public enum ReducedPointFont
    {
        Point,
        PointSize13
    }

    /// <summary>
    /// A group of primitives of one colour.
    /// </summary>
    public class PrimitiveGroup
    {
        public Color4f Color { get; set; }
    }

    /// <summary>
    /// The visual representation of supplemental geometry.
    /// </summary>
    public class Primitives
    {
        public List<PrimitiveGroup> PrimitiveGroups { get; } = new List<PrimitiveGroup>();
    }
}

namespace Selmevex.Core.Framework.Utility.Extensions
{
    /// <summary>
    /// Dictionary helpers.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Gets the key's value, or the fallback.
        /// </summary>
        public static TValue AtOrFallback<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
        {
            return dictionary.TryGetValue(key, out var value) ? value : fallback;
        }
    }
}

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A node of a simple tree attribute.
    /// </summary>
    public class SimpleTreeNode
    {
        public object Name { get; set; }
        public object Value { get; set; }
        public List<SimpleTreeNode> Nodes { get; } = new List<SimpleTreeNode>();
    }

    /// <summary>
    /// A simple tree attribute.
    /// </summary>
    public class SimpleTree
    {
        public SimpleTreeNode Root { get; set; }
    }
}

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// File formats the CAD kernel reads and writes.
    /// </summary>
    public enum EInteropFormats
    {
        PRC,
        ePrcFormat = PRC
    }
}

namespace Selmevex.Core.Framework.Logging
{
    /// <summary>
    /// Levels of log entries.
    /// </summary>
    public enum LoggingLevel
    {
        Error,
        Warning,
        Information
    }
}

namespace Selmevex.Core.Framework.Logging.Documents
{
    using Selmevex.Core.Framework.Logging;

    /// <summary>
    /// The application's log.
    /// </summary>
    public class LoggingDocument
    {
        public const string InfoCategoryName = "Info";

        public static LoggingDocument Instance { get; } = new LoggingDocument();

        public void Log(LoggingLevel level, string category, string message)
        {
            Console.Error.WriteLine($"{level} [{category}] {message}");
        }

        public static void LogError(string message) => Instance.Log(LoggingLevel.Error, "Error", message);

        public static void LogInfo(string message) => Instance.Log(LoggingLevel.Information, InfoCategoryName, message);
    }
}

namespace Selmevex.Core.Framework.TranslationLogging
{
    /// <summary>
    /// Logs a translation to the console and an import/export report.
    /// </summary>
    public class TranslationLogger : ILogger, IDisposable
    {
        internal LogLevel ConsoleLevel = LogLevel.None;
        internal LogLevel ReportLevel = LogLevel.None;
        internal ImportExportReport Report;

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= ConsoleLevel || (Report != null && logLevel >= ReportLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var message = formatter(state, exception);
            if (logLevel >= ConsoleLevel && logLevel != LogLevel.None)
            {
                Console.Error.WriteLine(message);
            }
            if (Report != null && logLevel >= ReportLevel && logLevel != LogLevel.None)
            {
                Report.AddLogLine(message);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Builds a translation logger.
    /// </summary>
    public class TranslationLoggerBuilder
    {
        private readonly TranslationLogger logger = new TranslationLogger();

        public TranslationLoggerBuilder Console(LogLevel level)
        {
            logger.ConsoleLevel = level;
            return this;
        }

        public TranslationLoggerBuilder Report(LogLevel level, ImportExportReport report)
        {
            logger.ReportLevel = level;
            logger.Report = report;
            return this;
        }

        public TranslationLogger Build() => logger;
    }
}

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// An action of a recipe.
    /// </summary>
    public class ActionInfo
    {
        public ActionInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Visits the preferences of a recipe's actions.
    /// </summary>
    public interface IRecipeVisitor
    {
        void VisitFilenamePreference(ActionInfo owningActionInfo, FormatId formatId, PreferenceKeyAttribute key, string filename, Action<string> setFilename);

        void VisitArrayOfFilenamesPreference(ActionInfo owningActionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> filenames, Action<IEnumerable<string>> setFilenames);
    }
}

namespace Selmevex.Core.Framework.Configure
{
    using Selmevex.Core.Framework.CommandSets;

    /// <summary>
    /// A name and its value.
    /// </summary>
    public class NameValuePair
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A list of names and values, such as document properties.
    /// </summary>
    [Serializable]
    public class NameValuePairs : List<NameValuePair>
    {
        /// <summary>
        /// Lets a recipe visitor see and change each value, which may name a file.
        /// </summary>
        public void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor, PreferenceKeyAttribute key)
        {
            foreach (var pair in this)
            {
                visitor.VisitFilenamePreference(owningActionInfo, formatId, key, pair.Value, value => pair.Value = value);
            }
        }
    }
}

namespace Selmevex.Core.Framework.Factory
{
    /// <summary>
    /// Marks a format class that the host does not create by itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NoAutoLoadAttribute : Attribute
    {
    }

    /// <summary>
    /// The host's toolkit.
    /// </summary>
    public class CoreToolkitFactory
    {
        public static CoreToolkitFactory Instance { get; } = new CoreToolkitFactory();

        /// <summary>
        /// Gets the variables that paths in settings may use.
        /// </summary>
        public IDictionary<string, string> PreprocessorVariables { get; } = new Dictionary<string, string>();
    }
}
