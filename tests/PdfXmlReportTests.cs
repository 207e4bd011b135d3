/*
 * Checks the XML report of a model's structure and attributes. PdfXmlReport writes the sample
 * model into a memory stream. PdfCadProductWriter is driven directly to check how colliding
 * attribute names are renamed, and how allowed attributes and section names limit the output. Each
 * result is decoded as ASCII and parsed with LINQ to XML, and elements are looked up by name.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// The attribute/structure XML report, and the rules of the product writer under it.
    /// </summary>
    public class PdfXmlReportTests
    {
        [Fact]
        public void ReportHoldsTheModelsStructureAndAttributes()
        {
            var stream = new MemoryStream();

            var result = new PdfXmlReport().WriteProduct(stream, SampleModel.Load(), true);

            Assert.True(result.Success, result.ErrorMessage);
            var product = Parse(stream);
            // Components are listed in model order: the assembly, then its two parts.
            Assert.Equal(new[] { "Gearbox", "Housing", "Shaft" }, product.Element("Components").Elements("Component").Select(c => (string)c.Attribute("name")));
            var housingBody = product.Element("Bodies").Elements("Body").Single(b => (string)b.Attribute("name") == "Housing");
            // box='0,0,0,4,2,1' gives Housing a bounding box whose max corner is 4, 2, 1, written
            // as three li elements.
            Assert.Equal(new[] { "4", "2", "1" }, housingBody.Element("bBox").Element("max").Elements("li").Select(e => e.Value));
            // One instance for each part placed in the assembly: Housing and Shaft.
            Assert.Equal(2, product.Element("Instances").Elements("Instance").Count());
            Assert.Equal("Flatness 0.1", (string)product.Element("GdtAnnotations").Element("GdtAnnotation").Element("Gdt").Attribute("name"));
            var root = product.Element("Occurrence");
            Assert.Equal("Ann", AttributeValue(root, "Designer"));
            // Attributes set on a part in the model appear on its occurrence under the root
            // occurrence.
            var housing = root.Element("Occurrences").Elements("Occurrence").Single(o => (string)o.Attribute("name") == "Housing");
            Assert.Equal("H-1", AttributeValue(housing, "Part Number"));
            Assert.Equal("Flatness 0.1", (string)housing.Element("GdtAnnotations").Element("Gdt").Attribute("name"));
            Assert.Equal("Front", (string)root.Element("Views").Element("View").Attribute("name"));
            Assert.Equal(ApplicationInfo.AppVersionText, (string)product.Element("Settings").Attribute("SelmevexCoreVersion"));
            Assert.Equal("Front", (string)product.Element("Views").Element("View").Attribute("originalName"));
        }

        [Fact]
        public void AttributeNamesThatCollideOnOneTypeAreMadeUnique()
        {
            // The replacement gives Shaft a colour and user attributes named Color and Name, and
            // starts a new part Pin that takes Shaft's old override='#00FF00'.
            var document = SampleModel.Load(SampleModel.Xml.Replace("<part name='Shaft' faces='3'",
                "<part name='Shaft' faces='3' color='#0000FF'><attribute name='Color' value='blue'/><attribute name='Name' value='S-1'/></part><part name='Pin'"));

            var product = Write(document, null, "All");

            var shaft = product.Element("Components").Elements("Component").Single(c => (string)c.Attribute("name") == "Shaft");
            // Both colliding Color attributes get a suffix: (System) for the colour set by color=
            // and (User) for the attribute. Name collides too and gets (User).
            Assert.Equal("#0000FF", AttributeValue(shaft, "Color (System)"));
            Assert.Equal("blue", AttributeValue(shaft, "Color (User)"));
            Assert.Equal("S-1", AttributeValue(shaft, "Name (User)"));
            Assert.Null(AttributeValue(shaft, "Color"));
        }

        [Fact]
        public void AllowedAttributesAndSectionsLimitTheOutput()
        {
            var onlyPartNumber = Write(SampleModel.Load(), new[] { "Part Number" }, "All");
            var onlyComponents = Write(SampleModel.Load(), null, "Components");

            var names = onlyPartNumber.Descendants("Attribute").Select(a => (string)a.Attribute("name")).Distinct();
            // With only Part Number allowed, no other attribute name is written anywhere in the
            // report.
            Assert.Equal(new[] { "Part Number" }, names);
            // Only Components is filled: its three components are there, while the other sections
            // are written but empty.
            Assert.Equal(3, onlyComponents.Element("Components").Elements().Count());
            Assert.Empty(onlyComponents.Element("Instances").Elements());
            Assert.Empty(onlyComponents.Element("GdtAnnotations").Elements());
            Assert.Empty(onlyComponents.Element("Views").Elements());
        }

        private static XElement Write(Selmevex.Core.Framework.Documents.ICadDocument document, string[] allowedAttributes, string section)
        {
            var stream = new MemoryStream();
            // The attribute allow-list and the section names go to the writer; a null list lets
            // every attribute through, as the collision test shows.
            new PdfCadProductWriter(document.GetProduct(), null, new System.Collections.Generic.Dictionary<string, object>(), false, allowedAttributes, new[] { section })
                .Write(new XmlFormatter(stream), true, PublishedDataOutputVersion.Version_2_0);
            return Parse(stream);
        }

        /// <summary>
        /// The writer's bytes are decoded as ASCII before parsing.
        /// </summary>
        private static XElement Parse(MemoryStream stream) => XDocument.Parse(System.Text.Encoding.ASCII.GetString(stream.ToArray())).Root;

        /// <summary>
        /// Returns null when the entity has no attribute with that name; an entity without an
        /// Attributes element throws.
        /// </summary>
        private static string AttributeValue(XElement entity, string name) =>
            entity.Element("Attributes").Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("name") == name)?.Value;
    }
}
