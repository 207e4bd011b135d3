// Stand-in for the Selmevex Core host's CAD document model (host program, not part of this repository):
// one class is both the document and its product.

using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Assembly;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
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
        private object shelvedData;

        /// <summary>
        /// Loads a model file (the stand-in PRC, an XML description of the model).
        /// </summary>
        public static CadDocument Load(string path)
        {
            throw new NotImplementedException("J1");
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

        public ICadEntity Workspace => throw new NotImplementedException("J1");
        public IEnumerable<ICadDagComponent> ComponentsNotDeleted => throw new NotImplementedException("J1");
        public IEnumerable<ICadInstance> InstancesNotDeleted => throw new NotImplementedException("J1");
        public IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted => throw new NotImplementedException("J1");
        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted => throw new NotImplementedException("J1");
        public IEnumerable<ICadOccurrence> Occurrences => throw new NotImplementedException("J1");
        public IEnumerable<ICadOccurrence> AllNonComponentOccurrences => throw new NotImplementedException("J1");
        public ICadDagComponent RootComponentForExport => throw new NotImplementedException("J1");
        public ICadComponentOccurrence RootOccurrenceForExport => throw new NotImplementedException("J1");
        public IEnumerable<INamedView> Views => throw new NotImplementedException("J1");
        public IEnumerable<INamedView> TopLevelViews => throw new NotImplementedException("J1");
        public IEnumerable<INamedView> UserDefinedViews => throw new NotImplementedException("J1");
        public IList<IEvaluatedAnimationSequence> Animations => throw new NotImplementedException("J1");
        public IProcessPlanning ProcessPlanning => throw new NotImplementedException("J1");
        public InspectionPlanningInfo InspectionPlanning => throw new NotImplementedException("J1");
        public bool HasPartBodies => throw new NotImplementedException("J1");
        public bool HasCollapsedAssemblies => throw new NotImplementedException("J1");

        public IDynamicObject GetTopLevelObject() => throw new NotImplementedException("J2");

        public IEnumerable<IDynamicObject> GetDynamicObjectCollectionForExport(DynamicObjectTypeId objectTypeId) => throw new NotImplementedException("J2");

        public ICadPart PartById(int id) => throw new NotImplementedException("J1");

        public ICadOccurrence OccurrenceByBreadcrumb(CadDocBreadCrumbPath breadcrumb) => throw new NotImplementedException("J1");

        public ICadEntity FindEntityByCoreEntityId(CoreEntityId id) => throw new NotImplementedException("J1");

        public ICadFace FindFaceByCoreEntityId(CoreEntityId id) => throw new NotImplementedException("J1");

        public IEnumerable<ICadComponentOccurrence> FindFacePartOccurrencesByCoreEntityId(CoreEntityId id) => throw new NotImplementedException("J1");

        public IEnumerable<ICadEntity> GetOccurrencesForEntity(int entityId) => throw new NotImplementedException("J1");

        public IEnumerable<ICadOccurrence> GetChildOccurrencesForEntity(int entityId) => throw new NotImplementedException("J1");

        public EvaluatedNamedView GenerateEvaluatedNamedView(INamedView view, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap) => throw new NotImplementedException("J1");

        public ICadViewOccurrence CreateViewOccurrence(INamedView view, ICadComponentOccurrence parent) => throw new NotImplementedException("J1");

        public void PreserveOccurrenceAttributesIfNeeded() => throw new NotImplementedException("J1");

        public void RebuildOccurrenceTree() => throw new NotImplementedException("J6");

        public void ApplyOccurrenceOverrideColorMap(Dictionary<CadDocBreadCrumbPath, Color4f> colors) => throw new NotImplementedException("J4");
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
        /// Gives the next id of an imported document or page.
        /// </summary>
        internal static int NewId() => System.Threading.Interlocked.Increment(ref lastId);
    }
}
