// Stand-in for the Selmevex Core host's CAD document model (host program, not part of this repository):
// one class is both the document and its product.

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Selmevex.Core.Framework.Assembly;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Assembly
{
    /// <summary>
    /// The names of the occurrences from the root down to one occurrence.
    /// </summary>
    public class CadDocBreadCrumbPath : List<string>
    {
        public CadDocBreadCrumbPath(IEnumerable<string> names) : base(names)
        {
        }

        public override bool Equals(object obj) => obj is CadDocBreadCrumbPath other && this.SequenceEqual(other);

        public override int GetHashCode() => this.Aggregate(17, (hash, name) => hash * 31 + (name?.GetHashCode() ?? 0));
    }
}

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// A CAD document and its product.
    /// </summary>
    public class CadDocument : ICadDocument, ICadProduct
    {
        private readonly List<ICadDocDocument> documents = new List<ICadDocDocument>();
        private readonly List<ImportExportReport> reports = new List<ImportExportReport>();
        private readonly Dictionary<int, CadEntity> entities = new Dictionary<int, CadEntity>();
        private readonly List<CadComponent> components = new List<CadComponent>();
        private readonly List<CadInstance> instances = new List<CadInstance>();
        private readonly List<CadGdt> gdts = new List<CadGdt>();
        private readonly List<CadView> views = new List<CadView>();
        private readonly List<CadOccurrence> occurrences = new List<CadOccurrence>();
        private object shelvedData;
        private CadWorkspace workspace;
        private CadComponent root;
        private CadComponentOccurrence rootOccurrence;

        /// <summary>
        /// Creates an empty document.
        /// </summary>
        public CadDocument()
        {
            workspace = Register(new CadWorkspace(NextId(), ""));
        }

        /// <summary>
        /// Loads a model file (the stand-in PRC, an XML description of the model).
        /// </summary>
        public static CadDocument Load(string path)
        {
            var document = new CadDocument();
            document.ApplyOccurrenceOverrideColorMap(document.Read(path));
            return document;
        }

        public ICadProduct GetProduct() => this;

        public IEnumerable<ICadDocDocument> DocumentsNotDeleted => documents;

        public void AddDocument(ICadDocDocument document)
        {
            documents.Add(document);
        }

        public void ShelveTemporaryData(object data)
        {
            shelvedData = data;
        }

        public object UnshelveTemporaryData() => shelvedData;

        public void AddImportExportReport(ImportExportReport report)
        {
            reports.Add(report);
        }

        public ImportExportReport GetOrCreateImportExportReport(int actionId)
        {
            var report = reports.FirstOrDefault(r => r.ActionId == actionId);
            if (report == null)
            {
                report = new ImportExportReport { ActionId = actionId };
                reports.Add(report);
            }
            return report;
        }

        public ICadEntity Workspace => workspace;
        public IEnumerable<ICadDagComponent> ComponentsNotDeleted => components;
        public IEnumerable<ICadInstance> InstancesNotDeleted => instances;
        public IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted => gdts;
        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted => Enumerable.Empty<ICadSupplementalGeometry>();
        public IEnumerable<ICadOccurrence> Occurrences => occurrences;
        public IEnumerable<ICadOccurrence> AllNonComponentOccurrences => occurrences.OfType<CadChildOccurrence>();
        public ICadDagComponent RootComponentForExport => root;
        public ICadComponentOccurrence RootOccurrenceForExport => rootOccurrence;
        public IEnumerable<INamedView> Views => views;
        public IEnumerable<INamedView> TopLevelViews => views.Where(v => v.OwnerComponent == null);

        /// <summary>
        /// Gets the views authored in the host; the model file's views are imported ones.
        /// </summary>
        public IEnumerable<INamedView> UserDefinedViews => Enumerable.Empty<INamedView>();
        public IList<IEvaluatedAnimationSequence> Animations { get; } = new List<IEvaluatedAnimationSequence>();
        public IProcessPlanning ProcessPlanning { get; } = new CadProcessPlanning();
        public InspectionPlanningInfo InspectionPlanning => null;

        /// <summary>
        /// Gets whether parts have bodies of their own occurrences; each part here has one body.
        /// </summary>
        public bool HasPartBodies => false;

        /// <summary>
        /// Gets whether assemblies are marked to be collapsed; the model file has no such marks.
        /// </summary>
        public bool HasCollapsedAssemblies => false;

        public IDynamicObject GetTopLevelObject() => workspace;

        /// <summary>
        /// Gets the model's objects of the type: the model itself, its assemblies, parts, bodies, instances, GD&amp;T,
        /// views, 2D documents or their pages.
        /// </summary>
        public IEnumerable<IDynamicObject> GetDynamicObjectCollectionForExport(DynamicObjectTypeId objectTypeId)
        {
            var all = new IDynamicObject[] { workspace }.Concat(components).Concat(Parts.Select(p => p.Body)).Concat(instances)
                .Concat(gdts).Concat(views).Concat(documents).Concat(documents.SelectMany(d => d.Pages));
            return all.Where(o => o.ObjectType.Id == objectTypeId).ToArray();
        }

        public ICadPart PartById(int id) => Parts.FirstOrDefault(p => p.Id == id);

        /// <summary>
        /// Finds the occurrence by the names of the occurrences from the root down to it, or null.
        /// </summary>
        public ICadOccurrence OccurrenceByBreadcrumb(CadDocBreadCrumbPath breadcrumb)
        {
            var occurrence = rootOccurrence != null && breadcrumb.Count > 0 && breadcrumb[0] == rootOccurrence.Name ? rootOccurrence : null;
            foreach (var name in breadcrumb.Skip(1))
            {
                occurrence = occurrence?.Children.FirstOrDefault(c => c.Name == name);
            }
            return occurrence;
        }

        public ICadEntity FindEntityByCoreEntityId(CoreEntityId id) => entities.TryGetValue(id.EntityId, out var entity) ? entity : null;

        public ICadFace FindFaceByCoreEntityId(CoreEntityId id) => Parts.FirstOrDefault(p => p.Id == id.ParentId)?.Body.FindFaceByPid(id.EntityId);

        public IEnumerable<ICadComponentOccurrence> FindFacePartOccurrencesByCoreEntityId(CoreEntityId id)
        {
            return PartById(id.ParentId)?.Occurrences ?? Enumerable.Empty<ICadComponentOccurrence>();
        }

        /// <summary>
        /// Gets the occurrences of a component or an instance.
        /// </summary>
        public IEnumerable<ICadEntity> GetOccurrencesForEntity(int entityId) =>
            occurrences.OfType<CadComponentOccurrence>().Where(o => o.DagComponent.Id == entityId || o.Instance?.Id == entityId);

        /// <summary>
        /// Gets the occurrences of a GD&amp;T annotation, view or supplemental geometry.
        /// </summary>
        public IEnumerable<ICadOccurrence> GetChildOccurrencesForEntity(int entityId) =>
            occurrences.OfType<CadChildOccurrence>().Where(o => o.ReferencedEntity.Id == entityId);

        /// <summary>
        /// Evaluates a view: every component occurrence fully visible where its instance places it, with the view's colour
        /// and opacity overrides.
        /// </summary>
        public EvaluatedNamedView GenerateEvaluatedNamedView(INamedView view, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            var componentOccurrences = occurrences.OfType<CadComponentOccurrence>().ToArray();
            return new EvaluatedNamedView(
                componentOccurrences.Select(o => new KeyValuePair<ICadEntity, bool>(o, true)).ToArray(),
                componentOccurrences.Where(o => o.Instance != null)
                    .Select(o => new KeyValuePair<ICadEntity, PlacementInfo>(o, new PlacementInfo { Placement = o.InstanceTransform })).ToArray(),
                EvaluatedNamedView.BuildNewColorOverrideMap(this, view, false),
                EvaluatedNamedView.BuildNewOpacityOverrideMap(this, view, false));
        }

        public ICadViewOccurrence CreateViewOccurrence(INamedView view, ICadComponentOccurrence parent)
        {
            var occurrence = new CadViewOccurrence(NextId(), (CadView)view, parent);
            Register(occurrence);
            return occurrence;
        }

        /// <summary>
        /// Keeps occurrence attributes through a collapse; occurrences here take their attributes from their component.
        /// </summary>
        public void PreserveOccurrenceAttributesIfNeeded()
        {
        }

        /// <summary>
        /// Builds the occurrence tree anew from the root component down through the instances.
        /// </summary>
        public void RebuildOccurrenceTree()
        {
            foreach (var occurrence in occurrences)
            {
                entities.Remove(occurrence.Id);
            }
            occurrences.Clear();
            components.ForEach(c => c.OccurrenceList.Clear());
            rootOccurrence = root == null ? null : BuildOccurrence(root, null, null);
        }

        /// <summary>
        /// Sets the override colour of the part occurrences found by their breadcrumbs.
        /// </summary>
        public void ApplyOccurrenceOverrideColorMap(Dictionary<CadDocBreadCrumbPath, Color4f> colors)
        {
            foreach (var entry in colors)
            {
                if (OccurrenceByBreadcrumb(entry.Key) is CadPartOccurrence occurrence)
                {
                    occurrence.OverrideColor = entry.Value;
                }
            }
        }

        internal IEnumerable<CadPart> Parts => components.OfType<CadPart>();

        internal CadWorkspace ModelEntity => workspace;

        internal CadComponentOccurrence RootOccurrence => rootOccurrence;

        internal IEnumerable<CadGdt> Gdts => gdts;

        internal IEnumerable<CadView> ViewList => views;

        /// <summary>
        /// Reads a model file into the document, replacing its model; gives the override colours of its part occurrences.
        /// </summary>
        internal Dictionary<CadDocBreadCrumbPath, Color4f> Read(string path)
        {
            var model = XDocument.Load(path).Root;
            entities.Clear();
            components.Clear();
            instances.Clear();
            gdts.Clear();
            views.Clear();
            occurrences.Clear();
            workspace = Register(new CadWorkspace(NextId(), (string)model.Attribute("name") ?? ""));
            ReadAttributes(workspace, model);
            var rootElement = ComponentElements(model).FirstOrDefault();
            root = rootElement == null ? null : ReadComponent(rootElement);
            foreach (var element in model.Elements("gdt"))
            {
                var owner = element.Attribute("part") == null ? root : FindComponent((string)element.Attribute("part"));
                var gdt = Register(new CadGdt(NextId(), (string)element.Attribute("name"), owner));
                gdt.Associations.AddRange(ModelFile.Numbers((string)element.Attribute("faces")).Select(pid => new CoreEntityId(EntityType.Face, (int)pid, owner.Id)));
                gdts.Add(gdt);
                ReadAttributes(gdt, element);
            }
            foreach (var element in model.Elements("view"))
            {
                var view = Register(new CadView(NextId(), (string)element.Attribute("name"), (bool?)element.Attribute("default") ?? false,
                    ModelFile.Vector((string)element.Attribute("position")), ModelFile.Vector((string)element.Attribute("target")),
                    ModelFile.Vector((string)element.Attribute("up")), (string)element.Attribute("projection") == "perspective"));
                foreach (var color in element.Elements("color"))
                {
                    var id = new CoreEntityId(EntityType.Part, FindComponent((string)color.Attribute("part")).Id, 0);
                    view.Overrides.Add(new KeyValuePair<ICoreFingerprint, Color4f>(new EntityIdFingerprint(id), ModelFile.ParseColor((string)color.Attribute("value"))));
                }
                views.Add(view);
                ReadAttributes(view, element);
            }
            RebuildOccurrenceTree();
            var overrides = new Dictionary<CadDocBreadCrumbPath, Color4f>();
            if (rootElement != null)
            {
                ReadOverrides(rootElement, new List<string>(), overrides);
            }
            return overrides;
        }

        private static IEnumerable<XElement> ComponentElements(XElement element) => element.Elements().Where(e => e.Name == "assembly" || e.Name == "part");

        private CadComponent FindComponent(string name) =>
            components.FirstOrDefault(c => c.Name == name) ?? throw new FormatException($"The model has no part or assembly named '{name}'.");

        private CadComponent ReadComponent(XElement element)
        {
            var name = (string)element.Attribute("name");
            var component = components.FirstOrDefault(c => c.Name == name && (c is CadPart) == (element.Name == "part"));
            if (component != null)
            {
                return component;
            }
            if (element.Name == "part")
            {
                var part = new CadPart(NextId(), name) { Color = element.Attribute("color") == null ? null : ModelFile.ParseColor((string)element.Attribute("color")) };
                var box = ModelFile.Numbers((string)element.Attribute("box") ?? "0,0,0,1,1,1");
                part.Body = Register(new CadBody(NextId(), part, (int?)element.Attribute("faces") ?? 0,
                    new BBox(new Vector3(box[0], box[1], box[2]), new Vector3(box[3], box[4], box[5]))));
                component = part;
            }
            else
            {
                component = new CadComponent(NextId(), name, EntityType.Assembly, StandardDynamicObjectTypes.AssemblyType);
            }
            components.Add(Register(component));
            ReadAttributes(component, element);
            foreach (var childElement in ComponentElements(element))
            {
                var child = ReadComponent(childElement);
                var instance = Register(new CadInstance(NextId(), child));
                component.Children.Add(instance);
                instances.Add(instance);
            }
            return component;
        }

        private static void ReadAttributes(CadEntity entity, XElement element)
        {
            foreach (var attribute in element.Elements("attribute"))
            {
                entity.SetUserAttribute((string)attribute.Attribute("name"), (string)attribute.Attribute("value"));
            }
        }

        private static void ReadOverrides(XElement element, List<string> path, Dictionary<CadDocBreadCrumbPath, Color4f> overrides)
        {
            path = path.Concat(new[] { (string)element.Attribute("name") }).ToList();
            if (element.Attribute("override") != null)
            {
                overrides[new CadDocBreadCrumbPath(path)] = ModelFile.ParseColor((string)element.Attribute("override"));
            }
            foreach (var child in ComponentElements(element))
            {
                ReadOverrides(child, path, overrides);
            }
        }

        private CadComponentOccurrence BuildOccurrence(CadComponent component, CadInstance instance, CadComponentOccurrence parent)
        {
            var occurrence = Register(component is CadPart
                ? new CadPartOccurrence(NextId(), component, instance, parent)
                : (CadComponentOccurrence)new CadAssemblyOccurrence(NextId(), component, instance, parent));
            component.OccurrenceList.Add(occurrence);
            occurrence.GdtNodes.AddRange(gdts.Where(g => g.Owner == component).Select(g => Register(new CadGdtOccurrence(NextId(), g, occurrence))));
            if (parent == null)
            {
                occurrence.ViewNodes.AddRange(views.Select(v => Register(new CadViewOccurrence(NextId(), v, occurrence))));
            }
            occurrence.Children.AddRange(component.Children.Select(i => BuildOccurrence((CadComponent)i.ReferencedEntity, i, occurrence)));
            return occurrence;
        }

        private int NextId() => CadDocDocument.NewId();

        private T Register<T>(T entity) where T : CadEntity
        {
            entities[entity.Id] = entity;
            if (entity is CadOccurrence occurrence)
            {
                occurrences.Add(occurrence);
            }
            return entity;
        }
    }

    /// <summary>
    /// The process planning of a model file: no work instructions.
    /// </summary>
    internal class CadProcessPlanning : IProcessPlanning
    {
        public IDictionary<object, AdditionalSceneInfo> AdditionalSceneInfoCollection { get; } = new Dictionary<object, AdditionalSceneInfo>();

        public IDictionary<object, IEnumerable<Tuple<ICadOccurrence, bool>>> StepAssignments { get; } = new Dictionary<object, IEnumerable<Tuple<ICadOccurrence, bool>>>();

        public bool HasAdditionalSceneInfo() => false;

        public DataTable GetWorkInstructionTable(ICadProduct product, out DynamicAttributeId workInstructionTableId, out string tableName, out string sourceLocation)
        {
            workInstructionTableId = default;
            tableName = "";
            sourceLocation = "";
            return null;
        }
    }
}

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A page of an imported 2D document, with its image.
    /// </summary>
    public class CadDocDocumentPage : ICadDocDocumentPage
    {
        public CadDocDocumentPage(ICadDocument cadDocument, int importActionId, int importIndex, int pageNumber, byte[] image,
            RotationAngleSetting pageRotation, bool isImageSizeConstrained)
        {
            Id = CadDocDocument.NewId();
            ObjectType = StandardDynamicObjectTypes.DocumentPageType;
            this.pageNumber = pageNumber;
            this.image = image;
        }

        private readonly int pageNumber;
        private readonly byte[] image;

        public int Id { get; }
        public IDynamicObjectType ObjectType { get; }
        public bool IsAttributeDeleted(DynamicAttributeId attributeId) => false;

        public object GetAttributeValue(DynamicAttributeId attributeId) =>
            attributeId == StandardAttributeIds.DocumentPageNumber ? pageNumber : attributeId == StandardAttributeIds.DocumentPageImage ? image : (object)null;

        public string GetAttributeValueAsText(DynamicAttributeId attributeId) => Convert.ToString(GetAttributeValue(attributeId), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An imported 2D document.
    /// </summary>
    public class CadDocDocument : ICadDocDocument
    {
        public CadDocDocument(ICadDocument cadDocument, int importActionId, int importIndex, List<ICadDocDocumentPage> pages,
            string name, string pathToPdfFile, int truePageCount)
        {
            Id = NewId();
            ObjectType = StandardDynamicObjectTypes.DocumentType;
            Pages = pages;
            Name = name;
            PathToPdfFile = pathToPdfFile;
            TruePageCount = truePageCount;
        }

        private static int lastId;

        public int Id { get; }
        public string Name { get; }
        public int TruePageCount { get; }
        public string PathToPdfFile { get; }
        public IEnumerable<ICadDocDocumentPage> Pages { get; }
        public IDynamicObjectType ObjectType { get; }
        public bool IsAttributeDeleted(DynamicAttributeId attributeId) => false;

        public object GetAttributeValue(DynamicAttributeId attributeId) =>
            attributeId == StandardAttributeIds.DocumentName ? Name : attributeId == StandardAttributeIds.DocumentPageCount ? (object)TruePageCount : null;

        public string GetAttributeValueAsText(DynamicAttributeId attributeId) => Convert.ToString(GetAttributeValue(attributeId), System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Gives the next entity id, unique across documents, pages and models.
        /// </summary>
        internal static int NewId() => System.Threading.Interlocked.Increment(ref lastId);
    }
}
