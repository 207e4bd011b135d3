/*
 * Declares the settings a PDF template form exposes: template and JavaScript file paths with their
 * error texts and change events, XML attribute-data and view-image embedding options, and attached
 * or embedded file names.
 */
using System;
using System.Drawing;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public interface IPdfTemplateForm
    {
        string TemplateFile { get; set; }
        string TemplateFileErrorText { get; set; }
        event EventHandler<EventArgs> TemplateFileChanged;
        string JavaScriptFile { get; set; }
        string JavaScriptFileErrorText { get; set; }
        event EventHandler<EventArgs> JavaScriptFileChanged;
        bool EmbedXmlAttributeData { get; set; }
        event EventHandler<EventArgs> AttributeDataMethodChanged;
        void ShowDialog();
        /// <summary>
        /// Has only a getter, so callers can read this flag but not set it through the interface.
        /// </summary>
        bool OkPressed { get; }
        bool EmbedViewImages { get; set; }
        int ViewImageHeight { get; set; }
        int ViewImageWidth { get; set; }
        Color ViewImageBackgroundColor { get; set; }
        string[] AttachedFileNames { get; set; }
        string[] EmbeddedFileNames { get; set; }
    }
}
