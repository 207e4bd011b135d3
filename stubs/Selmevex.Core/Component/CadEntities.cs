// Stand-in for the Selmevex Core host's CAD entities (host program, not part of this repository): the model,
// assemblies and parts, bodies and faces, instances, GD&T annotations, views and the occurrence tree.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// An entity with its standard and user attributes.
    /// </summary>
    internal abstract class CadEntity : ICadEntity
    {
        private readonly Dictionary<DynamicAttributeId, KeyValuePair<IDynamicAttributeType, object>> userValues =
            new Dictionary<DynamicAttributeId, KeyValuePair<IDynamicAttributeType, object>>();

        protected CadEntity(int id, string name, EntityType typeOfEntity, IDynamicObjectType objectType)
        {
            Id = id;
            Name = name;
            TypeOfEntity = typeOfEntity;
            ObjectType = objectType;
        }

        public int Id { get; }
        public virtual string Name { get; }
        public EntityType TypeOfEntity { get; }
        public bool IsDeleted => false;
        public virtual IDynamicObjectType ObjectType { get; }

        /// <summary>
        /// Gets the user attributes by name, in the order they were set.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> UserAttributes =>
            userValues.Values.Select(v => new KeyValuePair<string, object>(v.Key.DisplayName, v.Value));

        public void SetUserAttribute(string name, object value)
        {
            var type = StandardDynamicObjectTypes.RegisterUserAttribute(ObjectType, name);
            userValues[type.Id] = new KeyValuePair<IDynamicAttributeType, object>(type, value);
        }

        public bool IsAttributeDeleted(DynamicAttributeId attributeId) => false;

        public virtual object GetAttributeValue(DynamicAttributeId attributeId)
        {
            if (attributeId == StandardAttributeIds.PublishedName)
            {
                return Name;
            }
            if (attributeId == StandardAttributeIds.TypeOfEntity)
            {
                return TypeOfEntity;
            }
            if (attributeId == StandardAttributeIds.IsDeleted)
            {
                return IsDeleted;
            }
            return userValues.TryGetValue(attributeId, out var value) ? value.Value : null;
        }

        public string GetAttributeValueAsText(DynamicAttributeId attributeId) =>
            GetAttributeValue(attributeId) is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : GetAttributeValue(attributeId)?.ToString();
    }

    /// <summary>
    /// The model itself.
    /// </summary>
    internal class CadWorkspace : CadEntity
    {
        public CadWorkspace(int id, string name) : base(id, name, EntityType.Workspace, StandardDynamicObjectTypes.ModelType)
        {
        }
    }

    /// <summary>
    /// An assembly, or the base of a part.
    /// </summary>
    internal class CadComponent : CadEntity, ICadDagComponent
    {
        public CadComponent(int id, string name, EntityType typeOfEntity, IDynamicObjectType objectType) : base(id, name, typeOfEntity, objectType)
        {
        }

        public List<CadInstance> Children { get; } = new List<CadInstance>();
        public List<CadComponentOccurrence> OccurrenceList { get; } = new List<CadComponentOccurrence>();
        public int PostDeleteUseCount => OccurrenceList.Count;
        public IEnumerable<ICadComponentOccurrence> Occurrences => OccurrenceList;

        public override object GetAttributeValue(DynamicAttributeId attributeId) =>
            attributeId == StandardAttributeIds.UseCount ? PostDeleteUseCount : base.GetAttributeValue(attributeId);
    }

    /// <summary>
    /// A part with one body.
    /// </summary>
    internal class CadPart : CadComponent, ICadPart
    {
        public CadPart(int id, string name) : base(id, name, EntityType.Part, StandardDynamicObjectTypes.PartType)
        {
        }

        /// <summary>
        /// Gets or sets the part's own colour, or null.
        /// </summary>
        public Color4f Color { get; set; }
        public Color4f ShownColor => Color ?? new Color4f(0.7f, 0.7f, 0.7f);
        public CadBody Body { get; set; }
        public IEnumerable<ICadBody> Bodies => new[] { Body };

        public override object GetAttributeValue(DynamicAttributeId attributeId) =>
            attributeId == StandardAttributeIds.Color ? (Color == null ? null : ModelFile.FormatColor(Color)) : base.GetAttributeValue(attributeId);
    }

    /// <summary>
    /// The body of a part: its faces and bounding box.
    /// </summary>
    internal class CadBody : CadEntity, ICadBody, ICadMesh
    {
        private readonly BBox box;

        public CadBody(int id, CadPart part, int faceCount, BBox box) : base(id, part.Name, EntityType.Body, StandardDynamicObjectTypes.BodyType)
        {
            this.box = box;
            Faces = Enumerable.Range(1, faceCount).Select(pid => new CadFace(pid, part)).ToList();
        }

        public List<CadFace> Faces { get; }
        public ICadMesh GetMesh() => this;
        public BBox GetBBox() => box;
        public ICadFace FindFaceByPid(int facePid) => Faces.FirstOrDefault(f => f.FacePid == facePid);
    }

    /// <summary>
    /// A face of a part, shown in the part's colour.
    /// </summary>
    internal class CadFace : ICadFace
    {
        private readonly CadPart part;

        public CadFace(int facePid, CadPart part)
        {
            FacePid = facePid;
            this.part = part;
        }

        public int FacePid { get; }
        public int OwnerPartId => part.Id;
        public ICadPart OwnerPart => part;
        public Color4f ShownColor => part.ShownColor;
    }

    /// <summary>
    /// An instance of a component in an assembly, named after the component.
    /// </summary>
    internal class CadInstance : CadEntity, ICadInstance
    {
        public CadInstance(int id, CadComponent component) : base(id, component.Name, EntityType.Instance, StandardDynamicObjectTypes.InstanceType)
        {
            ReferencedEntity = component;
        }

        public ICadEntity ReferencedEntity { get; }
    }

    /// <summary>
    /// A GD&amp;T annotation of a component, with its associations.
    /// </summary>
    internal class CadGdt : CadEntity, ICadGdtAnnotation
    {
        public CadGdt(int id, string name, CadComponent owner) : base(id, name, EntityType.GdtAnnotation, StandardDynamicObjectTypes.GdtType)
        {
            Owner = owner;
        }

        public CadComponent Owner { get; }
        public List<CoreEntityId> Associations { get; } = new List<CoreEntityId>();
        public string PublishedName => Name;
        public int GdtAssociationCount => Associations.Count;
        public IEnumerable<CoreEntityId> GdtAssociations => Associations;
    }

    /// <summary>
    /// A named view of the model with its camera and colour overrides.
    /// </summary>
    internal class CadView : CadEntity, INamedView
    {
        public CadView(int id, string name, bool isDefault, Vector3 position, Vector3 target, Vector3 up, bool perspective)
            : base(id, name, EntityType.View, StandardDynamicObjectTypes.ViewType)
        {
            IsDefault = isDefault;
            Position = position;
            UpVector = up;
            Projection = perspective ? EViewProjectionMode.Perspective : EViewProjectionMode.Orthographic;
            var direction = new Vector3(target.X - position.X, target.Y - position.Y, target.Z - position.Z);
            TargetDistance = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
            ViewDirection = TargetDistance > 0 ? direction.Scale(1 / TargetDistance) : direction;
        }

        public string PublishedName => Name;
        public string NonUniqueName => Name;
        public bool IsDefault { get; }
        public ViewId ViewId { get; } = new ViewId(Guid.NewGuid());
        public ICadDagComponent OwnerComponent => null;
        public IEnumerable<ClippingPlane> ClippingPlanes => Enumerable.Empty<ClippingPlane>();
        public ClippingPlaneInfo ClippingPlaneInfo => null;
        public IEnumerable<ICadSupplementalGeometry> SectionCapGeometry => Enumerable.Empty<ICadSupplementalGeometry>();
        public List<KeyValuePair<ICoreFingerprint, Color4f>> Overrides { get; } = new List<KeyValuePair<ICoreFingerprint, Color4f>>();
        public IEnumerable<KeyValuePair<ICoreFingerprint, Color4f>> ColorOverride => Overrides;

        /// <summary>
        /// Gets the field of view, 30 degrees in radians.
        /// </summary>
        public double FieldOfView => Math.PI / 6;
        public EViewProjectionMode Projection { get; }
        public double TargetDistance { get; }

        /// <summary>
        /// Gets the height the orthographic camera sees, that of a 30 degree view at the target distance.
        /// </summary>
        public double WindowSize => 2 * TargetDistance * Math.Tan(FieldOfView / 2);
        public double ClipX => 0;
        public double ClipY => 0;
        public Vector3 Position { get; }
        public Vector3 UpVector { get; }
        public Vector3 ViewDirection { get; }

        /// <summary>
        /// Gets the view as seen from its owner occurrence; the model's views belong to the root and stay as they are.
        /// </summary>
        public INamedView TransformWithRespectToOwnerOccurrence(ICadComponentOccurrence owner, ICadProduct product) => this;

        /// <summary>
        /// Gets the position the camera looks at.
        /// </summary>
        public Vector3 Target => new Vector3(Position.X + ViewDirection.X * TargetDistance, Position.Y + ViewDirection.Y * TargetDistance,
            Position.Z + ViewDirection.Z * TargetDistance);
    }

    /// <summary>
    /// An occurrence in the tree; it shows the attributes of the entity it stands for.
    /// </summary>
    internal abstract class CadOccurrence : CadEntity, ICadOccurrence
    {
        private readonly CadEntity referenced;

        protected CadOccurrence(int id, string name, CadEntity referenced) : base(id, name, EntityType.Occurrence, null)
        {
            this.referenced = referenced;
        }

        public override IDynamicObjectType ObjectType => referenced.ObjectType;

        public abstract IEnumerable<ICadOccurrence> GetSubtreeOccurrences();

        public override object GetAttributeValue(DynamicAttributeId attributeId) =>
            attributeId == StandardAttributeIds.PublishedName || attributeId == StandardAttributeIds.TypeOfEntity
                ? base.GetAttributeValue(attributeId)
                : referenced.GetAttributeValue(attributeId);
    }

    /// <summary>
    /// An occurrence of an assembly or part.
    /// </summary>
    internal abstract class CadComponentOccurrence : CadOccurrence, ICadComponentOccurrence
    {
        protected CadComponentOccurrence(int id, CadComponent component, CadInstance instance, CadComponentOccurrence parent)
            : base(id, component.Name, component)
        {
            DagComponent = component;
            Instance = instance;
            Parent = parent;
        }

        public ICadComponentOccurrence Parent { get; }
        public ICadDagComponent DagComponent { get; }
        public ICadInstance Instance { get; }
        public Matrix4x4 InstanceTransform { get; } = new Matrix4x4();
        public List<CadComponentOccurrence> Children { get; } = new List<CadComponentOccurrence>();
        public List<CadGdtOccurrence> GdtNodes { get; } = new List<CadGdtOccurrence>();
        public List<CadViewOccurrence> ViewNodes { get; } = new List<CadViewOccurrence>();
        public IEnumerable SupplementalGeometryNodes => Enumerable.Empty<ICadSupplementalGeometryOccurrence>();
        IEnumerable ICadComponentOccurrence.GdtNodes => GdtNodes;
        IEnumerable<ICadViewOccurrence> ICadComponentOccurrence.ViewNodes => ViewNodes;

        /// <summary>
        /// Gets the names of the occurrences from the root down to this one.
        /// </summary>
        public List<string> Breadcrumb => (Parent == null ? new List<string>() : ((CadComponentOccurrence)Parent).Breadcrumb).Concat(new[] { Name }).ToList();

        public override IEnumerable<ICadOccurrence> GetSubtreeOccurrences() =>
            GdtNodes.Cast<ICadOccurrence>().Concat(ViewNodes).Concat(Children.SelectMany(c => new ICadOccurrence[] { c }.Concat(c.GetSubtreeOccurrences())));
    }

    /// <summary>
    /// An occurrence of an assembly.
    /// </summary>
    internal class CadAssemblyOccurrence : CadComponentOccurrence, ICadAssemblyOccurrence
    {
        public CadAssemblyOccurrence(int id, CadComponent component, CadInstance instance, CadComponentOccurrence parent)
            : base(id, component, instance, parent)
        {
        }

        public IEnumerable<ICadComponentOccurrence> Nodes => Children;
    }

    /// <summary>
    /// An occurrence of a part.
    /// </summary>
    internal class CadPartOccurrence : CadComponentOccurrence, ICadPartOccurrence
    {
        public CadPartOccurrence(int id, CadComponent component, CadInstance instance, CadComponentOccurrence parent)
            : base(id, component, instance, parent)
        {
        }

        public Color4f OverrideColor { get; set; }
        public int BodyOccurrenceIdToSupportLegacyStylePartOccurrence => 0;
    }

    /// <summary>
    /// An occurrence of a GD&amp;T annotation or view under a component occurrence.
    /// </summary>
    internal abstract class CadChildOccurrence : CadOccurrence, ICadChildOccurrence
    {
        protected CadChildOccurrence(int id, CadEntity referenced, ICadComponentOccurrence parent) : base(id, referenced.Name, referenced)
        {
            ReferencedEntity = referenced;
            Parent = parent;
        }

        public ICadComponentOccurrence Parent { get; }
        public ICadEntity ReferencedEntity { get; }
        public override IEnumerable<ICadOccurrence> GetSubtreeOccurrences() => Enumerable.Empty<ICadOccurrence>();
    }

    /// <summary>
    /// An occurrence of a GD&amp;T annotation.
    /// </summary>
    internal class CadGdtOccurrence : CadChildOccurrence, ICadGdtOccurrence
    {
        public CadGdtOccurrence(int id, CadGdt gdt, ICadComponentOccurrence parent) : base(id, gdt, parent)
        {
        }

        public bool IsBalloon => false;
        public ICadGdtAnnotation Gdt => (ICadGdtAnnotation)ReferencedEntity;
    }

    /// <summary>
    /// An occurrence of a view.
    /// </summary>
    internal class CadViewOccurrence : CadChildOccurrence, ICadViewOccurrence
    {
        public CadViewOccurrence(int id, CadView view, ICadComponentOccurrence parent) : base(id, view, parent)
        {
        }

        public INamedView View => (INamedView)ReferencedEntity;
    }
}
