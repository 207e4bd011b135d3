// Stand-in for the Selmevex Core host's format framework (host program, not part of this repository).

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Identifies a file format.
    /// </summary>
    public sealed class FormatId
    {
        public FormatId(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets the format's name.
        /// </summary>
        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The ids of the formats this component offers.
    /// </summary>
    public static class FormatIds
    {
        public static readonly FormatId PdfFileFormat = new FormatId("PdfFileFormat");
        public static readonly FormatId Pdf2dFileFormat = new FormatId("Pdf2dFileFormat");
        public static readonly FormatId PrcFileFormat = new FormatId("PrcFileFormat");
    }

    /// <summary>
    /// Options of a format's export, set by named options.
    /// </summary>
    public class ExportOptions
    {
    }

    /// <summary>
    /// Options of a format's import, set by named options.
    /// </summary>
    public class ImportOptions
    {
    }

    /// <summary>
    /// Template settings of a PDF export.
    /// </summary>
    public interface IPdfTemplateSettings
    {
        string TemplateFile { get; set; }
        string JavaScriptFile { get; set; }
        bool EmbedXmlAttributeData { get; set; }
        bool EmbedViewImages { get; set; }
        int ViewImageWidth { get; set; }
        int ViewImageHeight { get; set; }
        System.Drawing.Color ViewImageBackgroundColor { get; set; }
    }

    /// <summary>
    /// Export preferences of the PDF format.
    /// </summary>
    public interface IPdfExportPreferences
    {
        IPdfTemplateSettings GetTemplateSettings();
    }

    /// <summary>
    /// Length units shown in Acrobat.
    /// </summary>
    public enum PdfLengthUnit
    {
        Millimeter,
        Centimeter,
        Meter,
        Inch,
        Foot
    }

    /// <summary>
    /// How a section plane is moved off coincident geometry.
    /// </summary>
    public enum NudgeClipPlaneMethodType
    {
        Automatic,
        ByOffset
    }

    /// <summary>
    /// Keys of options that several formats share.
    /// </summary>
    public static class SpecialImportExportOptionKeys
    {
        public static readonly PreferenceKeyAttribute PdfEmbeddedFilesKey =
            new PreferenceKeyAttribute("Selmevex.Core.CadAdapter.Export.Pdf.EmbeddedFiles");
    }

    /// <summary>
    /// Maps option keys (the PreferenceKey values) onto preference properties.
    /// </summary>
    public static class PreferenceOptionMapper
    {
        /// <summary>
        /// Gets each preference property's key, by property name.
        /// </summary>
        public static Dictionary<string, PreferenceKeyAttribute> GetKeys(ICoreApplicationSettings preferences)
        {
            return KeyedProperties(preferences).ToDictionary(p => p.Name, p => p.GetCustomAttribute<PreferenceKeyAttribute>());
        }

        /// <summary>
        /// Gets each preference's value, by its option key.
        /// </summary>
        public static Dictionary<string, object> GetKeyValuePairs(ICoreApplicationSettings preferences)
        {
            return KeyedProperties(preferences).ToDictionary(p => p.GetCustomAttribute<PreferenceKeyAttribute>().Key, p => p.GetValue(preferences));
        }

        /// <summary>
        /// Sets the preferences whose keys the options name; text values are converted to the property type.
        /// </summary>
        public static void SetPreferencesFromOptions(ListDictionary options, ICoreApplicationSettings preferences)
        {
            if (options == null || preferences == null)
            {
                return;
            }
            foreach (var property in KeyedProperties(preferences))
            {
                var value = options[property.GetCustomAttribute<PreferenceKeyAttribute>().Key];
                if (value is string text && property.PropertyType != typeof(string))
                {
                    value = CoreApplicationSettings.ConvertFromText(text, property.PropertyType);
                }
                if (value != null)
                {
                    property.SetValue(preferences, value);
                }
            }
        }

        private static IEnumerable<PropertyInfo> KeyedProperties(ICoreApplicationSettings preferences)
        {
            return preferences.GetType().GetProperties().Where(p => p.GetCustomAttribute<PreferenceKeyAttribute>() != null);
        }
    }
}
