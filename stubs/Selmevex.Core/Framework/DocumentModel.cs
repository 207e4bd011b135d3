// Stand-in for the Selmevex Core host's CAD document model interfaces (host program, not part of this repository).

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Selmevex.Core.Framework.Assembly;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Kinds of CAD entities.
    /// </summary>
    public enum EntityType
    {
        Workspace,
        Assembly,
        Part,
        Body,
        Face,
        EdgeCurve,
        Instance,
        Occurrence,
        ComponentOccurrence = Occurrence,
        GdtAnnotation,
        Gdt = GdtAnnotation,
        SupplementalGeometry,
        SuppGeom = SupplementalGeometry,
        View,
        Document,
        DocumentPage
    }

    /// <summary>
    /// Identifies an entity of a document by its kind, its id and its owner's id.
    /// </summary>
    public class CoreEntityId : IEquatable<CoreEntityId>
    {
        public CoreEntityId(EntityType entityType, int entityId, int parentId)
        {
            EntityType = entityType;
            EntityId = entityId;
            ParentId = parentId;
        }

        public EntityType EntityType { get; }

        public int EntityId { get; }

        public int ParentId { get; }

        /// <summary>
        /// Gets the names of the occurrences from the root down to the one meant, or null.
        /// </summary>
        public CadDocBreadCrumbPath OccurrenceBreadcrumb { get; set; }

        public bool Equals(CoreEntityId other) =>
            other != null && other.EntityType == EntityType && other.EntityId == EntityId && other.ParentId == ParentId;

        public override bool Equals(object obj) => Equals(obj as CoreEntityId);

        public override int GetHashCode() => ((int)EntityType * 397 ^ EntityId) * 397 ^ ParentId;
    }

    /// <summary>
    /// Projection of a camera.
    /// </summary>
    public enum EViewProjectionMode
    {
        Orthographic,
        Perspective
    }

    /// <summary>
    /// How filled GD&amp;T areas are drawn.
    /// </summary>
    public enum EGdtFillStyle
    {
        FillAndOutline,
        Fill,
        Outline
    }

    /// <summary>
    /// Rotation of an imported 2D page.
    /// </summary>
    public enum RotationAngleSetting
    {
        Rotation0,
        Rotation90,
        Rotation180,
        Rotation270
    }

    /// <summary>
    /// A camera.
    /// </summary>
    public interface ICameraSettings
    {
        double FieldOfView { get; }
        EViewProjectionMode Projection { get; }
        double TargetDistance { get; }
        double WindowSize { get; }
        double ClipX { get; }
        double ClipY { get; }
        Vector3 Position { get; }
        Vector3 UpVector { get; }
        Vector3 ViewDirection { get; }
    }

    /// <summary>
    /// An entity of a CAD document.
    /// </summary>
    public interface ICadEntity : IDynamicObject
    {
        int Id { get; }
        string Name { get; }
        EntityType TypeOfEntity { get; }
        bool IsDeleted { get; }
    }

    /// <summary>
    /// An assembly or part.
    /// </summary>
    public interface ICadDagComponent : ICadEntity
    {
        int PostDeleteUseCount { get; }
        IEnumerable<ICadComponentOccurrence> Occurrences { get; }
    }

    /// <summary>
    /// A part.
    /// </summary>
    public interface ICadPart : ICadDagComponent
    {
        IEnumerable<ICadBody> Bodies { get; }
    }

    /// <summary>
    /// A body of a part.
    /// </summary>
    public interface ICadBody : ICadEntity
    {
        ICadMesh GetMesh();
        ICadFace FindFaceByPid(int facePid);
    }

    /// <summary>
    /// The tessellation of a body.
    /// </summary>
    public interface ICadMesh
    {
        BBox GetBBox();
    }

    /// <summary>
    /// A face of a part.
    /// </summary>
    public interface ICadFace
    {
        int FacePid { get; }
        int OwnerPartId { get; }
        ICadPart OwnerPart { get; }
        Color4f ShownColor { get; }
    }

    /// <summary>
    /// An instance of a component in an assembly.
    /// </summary>
    public interface ICadInstance : ICadEntity
    {
        ICadEntity ReferencedEntity { get; }
    }

    /// <summary>
    /// A GD&amp;T annotation.
    /// </summary>
    public interface ICadGdtAnnotation : ICadEntity
    {
        string PublishedName { get; }
        int GdtAssociationCount { get; }
        IEnumerable<CoreEntityId> GdtAssociations { get; }
    }

    /// <summary>
    /// Supplemental geometry, such as a section cap.
    /// </summary>
    public interface ICadSupplementalGeometry : ICadEntity
    {
        bool IsGeneratedCap { get; }
        int SectionCapPartOccurrenceId { get; }
        Primitives.Primitives VisualRepresentation { get; }
    }

    /// <summary>
    /// An occurrence in the occurrence tree.
    /// </summary>
    public interface ICadOccurrence : ICadEntity
    {
        IEnumerable<ICadOccurrence> GetSubtreeOccurrences();
    }

    /// <summary>
    /// An occurrence of an assembly or part.
    /// </summary>
    public interface ICadComponentOccurrence : ICadOccurrence
    {
        ICadComponentOccurrence Parent { get; }
        ICadDagComponent DagComponent { get; }
        ICadInstance Instance { get; }
        Matrix4x4 InstanceTransform { get; }
        IEnumerable GdtNodes { get; }
        IEnumerable SupplementalGeometryNodes { get; }
        IEnumerable<ICadViewOccurrence> ViewNodes { get; }
    }

    /// <summary>
    /// An occurrence of an assembly.
    /// </summary>
    public interface ICadAssemblyOccurrence : ICadComponentOccurrence
    {
        IEnumerable<ICadComponentOccurrence> Nodes { get; }
    }

    /// <summary>
    /// An occurrence of a part.
    /// </summary>
    public interface ICadPartOccurrence : ICadComponentOccurrence
    {
        Color4f OverrideColor { get; }
        int BodyOccurrenceIdToSupportLegacyStylePartOccurrence { get; }
    }

    /// <summary>
    /// An occurrence of a non-component entity under a component occurrence.
    /// </summary>
    public interface ICadChildOccurrence : ICadOccurrence
    {
        ICadComponentOccurrence Parent { get; }
        ICadEntity ReferencedEntity { get; }
    }

    /// <summary>
    /// An occurrence of a view.
    /// </summary>
    public interface ICadViewOccurrence : ICadChildOccurrence
    {
        INamedView View { get; }
    }

    /// <summary>
    /// An occurrence of a GD&amp;T annotation.
    /// </summary>
    public interface ICadGdtOccurrence : ICadChildOccurrence
    {
        bool IsBalloon { get; }
        ICadGdtAnnotation Gdt { get; }
    }

    /// <summary>
    /// An occurrence of supplemental geometry.
    /// </summary>
    public interface ICadSupplementalGeometryOccurrence : ICadChildOccurrence
    {
        ICadSupplementalGeometry SupplementalGeometry { get; }
    }

    /// <summary>
    /// A plane that clips a view.
    /// </summary>
    public class ClippingPlane
    {
        public Vector3 PointOnPlane { get; set; }

        public Vector3 NormalVector { get; set; }
    }

    /// <summary>
    /// Clipping details of a view.
    /// </summary>
    public class ClippingPlaneInfo
    {
        public double margin;

        public List<int> disabledClippingOccurrenceIds = new List<int>();
    }

    /// <summary>
    /// An identifier of a view.
    /// </summary>
    public class ViewId
    {
        public ViewId(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    /// <summary>
    /// A named view with its camera.
    /// </summary>
    public interface INamedView : ICadEntity, ICameraSettings
    {
        string PublishedName { get; }
        string NonUniqueName { get; }
        bool IsDefault { get; }
        ViewId ViewId { get; }
        ICadDagComponent OwnerComponent { get; }
        IEnumerable<ClippingPlane> ClippingPlanes { get; }
        ClippingPlaneInfo ClippingPlaneInfo { get; }
        IEnumerable<ICadSupplementalGeometry> SectionCapGeometry { get; }
        IEnumerable<KeyValuePair<ICoreFingerprint, Color4f>> ColorOverride { get; }
        INamedView TransformWithRespectToOwnerOccurrence(ICadComponentOccurrence owner, ICadProduct product);
    }

    /// <summary>
    /// A view evaluated against the occurrence tree.
    /// </summary>
    public class EvaluatedNamedView
    {
        private readonly IEnumerable<KeyValuePair<ICadEntity, bool>> visible;
        private readonly IEnumerable<KeyValuePair<ICadEntity, PlacementInfo>> placement;
        private readonly IEnumerable<KeyValuePair<ICadEntity, Color4f>> colors;
        private readonly IEnumerable<KeyValuePair<ICadEntity, float>> opacities;

        public EvaluatedNamedView(IEnumerable<KeyValuePair<ICadEntity, bool>> visible, IEnumerable<KeyValuePair<ICadEntity, PlacementInfo>> placement,
            IEnumerable<KeyValuePair<ICadEntity, Color4f>> colors, IEnumerable<KeyValuePair<ICadEntity, float>> opacities)
        {
            this.visible = visible;
            this.placement = placement;
            this.colors = colors;
            this.opacities = opacities;
        }

        public IEnumerable<KeyValuePair<ICadEntity, bool>> GetOnlyFullyVisibleOccurrences() => visible;

        public IEnumerable<KeyValuePair<ICadEntity, PlacementInfo>> GetPlacement() => placement;

        public IEnumerable<KeyValuePair<ICadEntity, Color4f>> GetAllColorOverrides() => colors;

        public IEnumerable<KeyValuePair<ICadEntity, float>> GetAllOpacityOverrides() => opacities;

        /// <summary>
        /// Maps each occurrence that the view's colour overrides reach (through the occurrence or its component) to its colour.
        /// </summary>
        public static Dictionary<ICadEntity, Color4f> BuildNewColorOverrideMap(ICadDocument cadDocument, INamedView view, bool partOccurrencesOnly)
        {
            var map = new Dictionary<ICadEntity, Color4f>();
            var product = cadDocument.GetProduct();
            foreach (var entry in view.ColorOverride)
            {
                var entity = entry.Key is EntityIdFingerprint fingerprint && fingerprint.EntityId.EntityType != EntityType.Face
                    ? product.FindEntityByCoreEntityId(fingerprint.EntityId)
                    : null;
                var occurrences = entity is ICadDagComponent component ? component.Occurrences : new[] { entity as ICadComponentOccurrence };
                foreach (var occurrence in occurrences.Where(o => o != null && (!partOccurrencesOnly || o is ICadPartOccurrence)))
                {
                    map[occurrence] = entry.Value;
                }
            }
            return map;
        }

        /// <summary>
        /// Maps each occurrence whose override colour is not opaque to its opacity.
        /// </summary>
        public static Dictionary<ICadEntity, float> BuildNewOpacityOverrideMap(ICadDocument cadDocument, INamedView view, bool partOccurrencesOnly)
        {
            return BuildNewColorOverrideMap(cadDocument, view, partOccurrencesOnly).Where(e => e.Value.A < 1f).ToDictionary(e => e.Key, e => e.Value.A);
        }
    }

    /// <summary>
    /// Placement of an occurrence.
    /// </summary>
    public class PlacementInfo
    {
        public Matrix4x4 Placement { get; set; } = new Matrix4x4();

        public Matrix4x4 CoordinateSystem { get; set; } = new Matrix4x4();
    }

    /// <summary>
    /// Placement of an occurrence before and after an animation frame.
    /// </summary>
    public class OccurrenceFullMatrixDetails
    {
        public ICadComponentOccurrence Occurrence { get; set; }

        public PlacementInfo PlacementFrom { get; set; }

        public PlacementInfo PlacementTo { get; set; }
    }

    /// <summary>
    /// A frame of an evaluated animation.
    /// </summary>
    public interface IEvaluatedAnimationFrame
    {
        INamedView OriginalView { get; }
        ICameraSettings CameraSettings { get; }
        double Time { get; }
        IList<int> EntityIdsToHide { get; }
        IList<int> EntityIdsToShow { get; }
        IList<ICadEntity> EntitiesToHide { get; }
        IList<ICadEntity> EntitiesToShow { get; }
        IList<OccurrenceFullMatrixDetails> PlacementData { get; }
        IDictionary<ICadEntity, Color4f> ColorData { get; }
    }

    /// <summary>
    /// Binding of an animation to a work instruction row.
    /// </summary>
    public interface IWorkInstructionBinding
    {
        object KeyValue { get; }
        bool IsValid(DataTable workInstructionTable);
    }

    /// <summary>
    /// An evaluated animation.
    /// </summary>
    public interface IEvaluatedAnimationSequence : IEnumerable<IEvaluatedAnimationFrame>
    {
        int Id { get; }
        string Name { get; }
        int FrameCount { get; }
        IEvaluatedAnimationFrame this[int index] { get; }
        IEvaluatedAnimationFrame FirstValidFrame { get; }
        DataRow WorkInstructionRow { get; }
        IWorkInstructionBinding WorkInstructionBinding { get; }
    }

    /// <summary>
    /// Scene of a work instruction step.
    /// </summary>
    public class AdditionalSceneInfo
    {
        public ICameraSettings CameraSettings { get; set; }

        public IEnumerable<ICadOccurrence> VisibleChildOccurrences { get; set; }

        public IDictionary<ICadEntity, PlacementInfo> PlacementInfo { get; set; }

        public IDictionary<ICadEntity, Color4f> ColorInfo { get; set; }
    }

    /// <summary>
    /// Process planning of a product.
    /// </summary>
    public interface IProcessPlanning
    {
        IDictionary<object, AdditionalSceneInfo> AdditionalSceneInfoCollection { get; }
        IDictionary<object, IEnumerable<Tuple<ICadOccurrence, bool>>> StepAssignments { get; }
        bool HasAdditionalSceneInfo();
        DataTable GetWorkInstructionTable(ICadProduct product, out DynamicAttributeId workInstructionTableId, out string tableName, out string sourceLocation);
    }

    /// <summary>
    /// Inspection details of a characteristic.
    /// </summary>
    public class InspectionPlanningDetails
    {
        public string Type { get; set; }
        public string InspectionClass { get; set; }
        public string NominalValue { get; set; }
        public string UpperSpecificationLimit { get; set; }
        public string LowerSpecificationLimit { get; set; }
        public string UpperAllowance { get; set; }
        public string LowerAllowance { get; set; }
        public string UnitDescription { get; set; }
        public bool IsKeyCharacteristic { get; set; }
        public string SpecialNote { get; set; }
        public string RequirementText { get; set; }
    }

    /// <summary>
    /// A characteristic of an inspection plan.
    /// </summary>
    public class EvaluatedInspectionPlanningRecord
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public InspectionPlanningDetails Details { get; set; }
        public INamedView AssociatedView { get; set; }
        public ICameraSettings CameraSettings { get; set; }
        public IEnumerable<object> Associations { get; set; }
        public Bitmap OriginalBitmap { get; set; }
    }

    /// <summary>
    /// Inspection planning of a product.
    /// </summary>
    public class InspectionPlanningInfo
    {
        public IEnumerable<EvaluatedInspectionPlanningRecord> InspectionPlan { get; set; }
    }

    /// <summary>
    /// A page of an imported 2D document.
    /// </summary>
    public interface ICadDocDocumentPage : IDynamicObject
    {
        int Id { get; }
    }

    /// <summary>
    /// An imported 2D document.
    /// </summary>
    public interface ICadDocDocument : IDynamicObject
    {
        int Id { get; }
        string Name { get; }
        int TruePageCount { get; }
        string PathToPdfFile { get; }
        IEnumerable<ICadDocDocumentPage> Pages { get; }
    }

    /// <summary>
    /// The report of an import or export action.
    /// </summary>
    public class ImportExportReport
    {
        public int ActionId { get; set; }

        public List<string> LogLines { get; } = new List<string>();

        public void AddLogLine(string line)
        {
            LogLines.Add(line);
        }
    }

    /// <summary>
    /// A CAD document.
    /// </summary>
    public interface ICadDocument
    {
        ICadProduct GetProduct();
        IEnumerable<ICadDocDocument> DocumentsNotDeleted { get; }
        void AddDocument(ICadDocDocument document);
        void ShelveTemporaryData(object data);
        object UnshelveTemporaryData();
        void AddImportExportReport(ImportExportReport report);
        ImportExportReport GetOrCreateImportExportReport(int actionId);
    }

    /// <summary>
    /// The product (model) of a CAD document.
    /// </summary>
    public interface ICadProduct
    {
        ICadEntity Workspace { get; }
        IEnumerable<ICadDagComponent> ComponentsNotDeleted { get; }
        IEnumerable<ICadInstance> InstancesNotDeleted { get; }
        IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted { get; }
        IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted { get; }
        IEnumerable<ICadOccurrence> Occurrences { get; }
        IEnumerable<ICadOccurrence> AllNonComponentOccurrences { get; }
        ICadDagComponent RootComponentForExport { get; }
        ICadComponentOccurrence RootOccurrenceForExport { get; }
        IEnumerable<INamedView> Views { get; }
        IEnumerable<INamedView> TopLevelViews { get; }
        IEnumerable<INamedView> UserDefinedViews { get; }
        IList<IEvaluatedAnimationSequence> Animations { get; }
        IProcessPlanning ProcessPlanning { get; }
        InspectionPlanningInfo InspectionPlanning { get; }
        bool HasPartBodies { get; }
        bool HasCollapsedAssemblies { get; }
        IDynamicObject GetTopLevelObject();
        IEnumerable<IDynamicObject> GetDynamicObjectCollectionForExport(DynamicObjectTypeId objectTypeId);
        ICadPart PartById(int id);
        ICadOccurrence OccurrenceByBreadcrumb(CadDocBreadCrumbPath breadcrumb);
        ICadEntity FindEntityByCoreEntityId(CoreEntityId id);
        ICadFace FindFaceByCoreEntityId(CoreEntityId id);
        IEnumerable<ICadComponentOccurrence> FindFacePartOccurrencesByCoreEntityId(CoreEntityId id);
        IEnumerable<ICadEntity> GetOccurrencesForEntity(int entityId);
        IEnumerable<ICadOccurrence> GetChildOccurrencesForEntity(int entityId);
        EvaluatedNamedView GenerateEvaluatedNamedView(INamedView view, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap);
        ICadViewOccurrence CreateViewOccurrence(INamedView view, ICadComponentOccurrence parent);
        void PreserveOccurrenceAttributesIfNeeded();
        void RebuildOccurrenceTree();
        void ApplyOccurrenceOverrideColorMap(Dictionary<CadDocBreadCrumbPath, Color4f> colors);
    }
}
