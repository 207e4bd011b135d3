/*
 * Turns the GenericFormatter callbacks into XML on the given stream. Objects and lists become
 * elements, named properties become attributes, unnamed values become text, and bare list items
 * become li elements. OnStart must run first, because it creates the indented ASCII XmlWriter that
 * the other callbacks share; OnEnd closes that writer.
 */
using System.IO;
using System.Text;
using System.Xml;

using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Writer;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class XmlFormatter : GenericFormatter
    {
        public XmlFormatter(Stream outputStream)
        {
            this.outputStream = outputStream;
        }

        public override bool SupportsLists => false;

        public override bool IncludeExtraInformation => true;

        public override string TableHeaderName => "th";

        public override string TableValuePropertyName => "Table";

        public override string XmlValuePropertyName => "Xml";

        protected override void OnStart()
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.ASCII
            };

            writer = XmlWriter.Create(outputStream, xmlSettings);
        }

        protected override void OnStartList(string listName)
        {
            // A list is written the same way as an object: as an element named after the list.
            OnStartObject(listName, null);
        }

        protected override void OnStartObject(string objectName, int? cadEntityId)
        {
            writer.WriteStartElement(objectName);
        }

        protected override void OnAddObjectProperty(string propertyName, object nativeValue, string textValue)
        {
            writer.Flush();
            // An attribute is only valid before its element gets text or children, so an object's
            // named properties must be added before its unnamed value or any nested objects.
            writer.WriteAttributeString(propertyName, textValue);
            writer.Flush();
        }

        protected override void OnAddObjectProperty(object nativeValue, string textValue)
        {
            writer.Flush();
            writer.WriteValue(textValue ?? string.Empty);
            writer.Flush();
        }

        protected override void OnAddBareListItem(object nativeValue, string textValue)
        {
            writer.WriteElementString("li", textValue ?? string.Empty);
        }

        protected override void OnEndObject(string objectName)
        {
            writer.WriteEndElement();
        }

        protected override void OnEndList(string listName)
        {
            OnEndObject(listName);
        }

        protected override string OnEnd()
        {
            // Closing ends any elements still open and flushes the output; with default
            // XmlWriterSettings the output stream itself stays open for the caller.
            writer.Close();
            writer = null;
            return null;
        }

        public override void WriteNestedArray(string[] collection, bool isLastNestedArray)
        {
        }

        private readonly Stream outputStream;
        private XmlWriter writer;
    }
}
