// Stand-in for the Selmevex Core host's CAD kernel PRC files (host program, not part of this repository): the
// model file, a small XML description of a model, is what the stand-in reads and writes as PRC.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Writes the model file and parses its values.
    /// </summary>
    internal static class ModelFile
    {
        /// <summary>
        /// Writes the document's model: the component tree from the root occurrence, GD&amp;T and, when asked, views.
        /// </summary>
        public static void Write(CadDocument document, string path, bool writeViews)
        {
            // Writes the model as a small XML description, not as PRC. PRC is a binary format, so
            // files written here cannot be read by PRC readers, whereas the host's CAD kernel
            // writes real PRC data.
            var model = new XElement("model", new XAttribute("name", document.ModelEntity.Name), Attributes(document.ModelEntity));
            if (document.RootOccurrence != null)
            {
                model.Add(Component(document.RootOccurrence, new HashSet<ICadDagComponent>()));
            }
            foreach (var gdt in document.Gdts)
            {
                model.Add(new XElement("gdt", new XAttribute("name", gdt.Name), new XAttribute("part", gdt.Owner.Name),
                    new XAttribute("faces", string.Join(",", gdt.Associations.Where(a => a.EntityType == EntityType.Face).Select(a => a.EntityId))),
                    Attributes(gdt)));
            }
            foreach (var view in writeViews ? document.ViewList : Enumerable.Empty<CadView>())
            {
                model.Add(new XElement("view", new XAttribute("name", view.Name), new XAttribute("default", view.IsDefault ? "true" : "false"),
                    new XAttribute("position", Format(view.Position)), new XAttribute("target", Format(view.Target)),
                    new XAttribute("up", Format(view.UpVector)), new XAttribute("projection", view.Projection.ToString().ToLowerInvariant()),
                    view.Overrides.Select(o => new XElement("color",
                        new XAttribute("part", document.FindEntityByCoreEntityId(((EntityIdFingerprint)o.Key).EntityId).Name),
                        new XAttribute("value", FormatColor(o.Value)))),
                    Attributes(view)));
            }
            new XDocument(model).Save(path);
        }

        private static XElement Component(CadComponentOccurrence occurrence, HashSet<ICadDagComponent> written)
        {
            var part = occurrence.DagComponent as CadPart;
            var element = new XElement(part != null ? "part" : "assembly", new XAttribute("name", occurrence.DagComponent.Name));
            if (written.Add(occurrence.DagComponent))
            {
                if (part != null)
                {
                    var box = part.Body.GetBBox();
                    element.Add(part.Color == null ? null : new XAttribute("color", FormatColor(part.Color)),
                        new XAttribute("faces", part.Body.Faces.Count), new XAttribute("box", Format(box.Min) + "," + Format(box.Max)));
                }
                element.Add(Attributes((CadEntity)occurrence.DagComponent));
            }
            if (occurrence is CadPartOccurrence { OverrideColor: not null } partOccurrence)
            {
                element.Add(new XAttribute("override", FormatColor(partOccurrence.OverrideColor)));
            }
            element.Add(occurrence.Children.Select(c => Component(c, written)));
            return element;
        }

        private static IEnumerable<XElement> Attributes(CadEntity entity) =>
            entity.UserAttributes.Select(a => new XElement("attribute", new XAttribute("name", a.Key), new XAttribute("value", a.Value ?? "")));

        /// <summary>
        /// Parses comma-separated numbers; none for null or empty text.
        /// </summary>
        public static double[] Numbers(string text) =>
            (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();

        public static Vector3 Vector(string text)
        {
            var numbers = Numbers(text);
            return new Vector3(numbers[0], numbers[1], numbers[2]);
        }

        private static string Format(Vector3 vector) => string.Join(",", vector.ToDoubles().Select(n => n.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Parses #RRGGBB or #RRGGBBAA.
        /// </summary>
        public static Color4f ParseColor(string text)
        {
            var bytes = Enumerable.Range(0, (text.Length - 1) / 2).Select(i => Convert.ToInt32(text.Substring(1 + 2 * i, 2), 16) / 255f).ToArray();
            return new Color4f(bytes[0], bytes[1], bytes[2], bytes.Length > 3 ? bytes[3] : 1f);
        }

        /// <summary>
        /// Formats a colour as #RRGGBB, or #RRGGBBAA when it is not opaque.
        /// </summary>
        public static string FormatColor(Color4f color)
        {
            var c = color.ToDotNet;
            return c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";
        }
    }
}
