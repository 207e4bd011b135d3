/*
 * Builds a CAD document from a small XML model and exports it through the PRC format's protected
 * write step. The written file is loaded back, and a text description of both documents is
 * compared. The description covers components with face counts, colours and user attributes,
 * occurrence override colours, GD&T face links and view cameras. Any of these lost in the round
 * trip shows up as a differing line.
 */
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// A small model file for the tests.
    /// </summary>
    internal static class SampleModel
    {
        /// <summary>
        /// One assembly with two parts of six and three faces, one GD&amp;T on two Housing faces,
        /// and one default orthographic view that colours Shaft red.
        /// </summary>
        public const string Xml = @"<model name='Gearbox'>
  <assembly name='Gearbox'>
    <attribute name='Designer' value='Ann'/>
    <part name='Housing' color='#808080' faces='6' box='0,0,0,4,2,1'><attribute name='Part Number' value='H-1'/></part>
    <part name='Shaft' faces='3' override='#00FF00'/>
  </assembly>
  <gdt name='Flatness 0.1' part='Housing' faces='1,2'/>
  <view name='Front' default='true' position='0,0,10' target='0,0,0' up='0,1,0' projection='orthographic'>
    <color part='Shaft' value='#FF0000'/>
  </view>
</model>";

        /// <summary>
        /// Writes the model (or the given model text) to a temporary file and loads it.
        /// </summary>
        public static CadDocument Load(string xml = Xml)
        {
            // CadDocument.Load takes a path, so the text goes through a temporary file that is
            // deleted once loaded.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            var document = CadDocument.Load(path);
            File.Delete(path);
            return document;
        }
    }

    /// <summary>
    /// PRC export writes the model file that loads back to the same model.
    /// </summary>
    public class DocumentModelTests
    {
        /// <summary>
        /// Reaches the protected write step directly; WriteDocument itself ends in the licence
        /// message checked in LicenceTests.
        /// </summary>
        private class ExposedPrcFileFormat : PrcFileFormat
        {
            public IOutputArgs Write(string fileName, ICadDocument cadDocument) =>
                OnWriteDocument(fileName, cadDocument, ExportPreferences, 1, new ProgressTracker(), out _);
        }

        [Fact]
        public void ExportedPrcLoadsBackToTheSameModel()
        {
            var original = SampleModel.Load();
            var path = Path.GetTempFileName();

            var result = new ExposedPrcFileFormat().Write(path, original);
            var loaded = CadDocument.Load(path);
            File.Delete(path);

            Assert.True(result.Success, result.ErrorMessage);
            // After writing, the document's temporary data holds a face map: 6 Housing faces plus
            // 3 Shaft faces make 9 entries.
            var shelf = (PrcShelveData)original.UnshelveTemporaryData();
            Assert.Equal(9, shelf.FaceToIndexMap.Count);
            var description = Describe(original);
            Assert.Contains("Part Housing faces 6 color #808080 Part Number=H-1", description);
            Assert.Contains("Occurrence Gearbox/Shaft override #00FF00", description);
            Assert.Contains("Gdt Flatness 0.1 faces Housing:1,Housing:2", description);
            // The looking direction runs from position to target: 0,0,0 minus 0,0,10 gives
            // 0,0,-10, normalised to 0,0,-1.
            Assert.Contains("View Front default True Orthographic at 0,0,10 looking 0,0,-1 up 0,1,0 Shaft=#FF0000", description);
            Assert.Equal(description, Describe(loaded));
        }

        private static string Describe(CadDocument document)
        {
            // Maps a part id from a GD&T link or a view colour key back to its part name.
            string Name(int id) => document.FindEntityByCoreEntityId(new CoreEntityId(EntityType.Part, id, 0)).Name;
            string Vector(Vector3 v) => $"{v.X},{v.Y},{v.Z}";
            // Single() throws if a part has no body or several, and faces are counted by probing
            // pids 1 to 64, so faces past 64 are not counted. Colours print as ARGB masked with
            // 0xFFFFFF in six hex digits, so opaque green gives #00FF00.
            var lines = document.ComponentsNotDeleted.Select(c =>
                $"{c.TypeOfEntity} {c.Name}" + (c is ICadPart part ? $" faces {Enumerable.Range(1, 64).Count(pid => part.Bodies.Single().FindFaceByPid(pid) != null)} color {c.GetAttributeValueAsText(StandardAttributeIds.Color)}" : "") +
                string.Concat(c.ObjectType.Attributes.Where(a => !a.IsSystemAttribute && c.GetAttributeValue(a.Id) != null)
                    .Select(a => $" {a.DisplayName}={c.GetAttributeValueAsText(a.Id)}")))
                .Concat(document.Occurrences.OfType<ICadPartOccurrence>().Where(o => o.OverrideColor != null)
                    .Select(o => $"Occurrence {o.Parent.Name}/{o.Name} override #{o.OverrideColor.ToDotNet.ToArgb() & 0xFFFFFF:X6}"))
                .Concat(document.GdtAnnotationsNotDeleted.Select(g =>
                    $"Gdt {g.Name} faces {string.Join(",", g.GdtAssociations.Select(a => Name(a.ParentId) + ":" + a.EntityId))}"))
                .Concat(document.Views.Select(v =>
                    $"View {v.Name} default {v.IsDefault} {v.Projection} at {Vector(v.Position)} looking {Vector(v.ViewDirection)} up {Vector(v.UpVector)} " +
                    string.Join(" ", v.ColorOverride.Select(o => Name(((EntityIdFingerprint)o.Key).EntityId.EntityId) + $"=#{o.Value.ToDotNet.ToArgb() & 0xFFFFFF:X6}"))));
            // Lines are joined in a fixed order (components, occurrences, GD&T, views), so the
            // comparison also checks that each list keeps its order.
            return string.Join("\n", lines);
        }
    }
}
