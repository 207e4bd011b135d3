// Stand-in for the Selmevex Core host's dynamic object model (host program, not part of this repository).

using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Identifies an object type.
    /// </summary>
    public struct DynamicObjectTypeId : IEquatable<DynamicObjectTypeId>
    {
        public static readonly DynamicObjectTypeId InvalidId = new DynamicObjectTypeId(-1);
        public static readonly DynamicObjectTypeId CustomCollection = new DynamicObjectTypeId(-2);

        public DynamicObjectTypeId(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool Equals(DynamicObjectTypeId other) => other.Value == Value;

        public override bool Equals(object obj) => obj is DynamicObjectTypeId other && Equals(other);

        public override int GetHashCode() => Value;

        public static bool operator ==(DynamicObjectTypeId a, DynamicObjectTypeId b) => a.Equals(b);

        public static bool operator !=(DynamicObjectTypeId a, DynamicObjectTypeId b) => !a.Equals(b);
    }

    /// <summary>
    /// Identifies an attribute type.
    /// </summary>
    public struct DynamicAttributeId : IEquatable<DynamicAttributeId>
    {
        public DynamicAttributeId(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool Equals(DynamicAttributeId other) => other.Value == Value;

        public override bool Equals(object obj) => obj is DynamicAttributeId other && Equals(other);

        public override int GetHashCode() => Value;

        public static bool operator ==(DynamicAttributeId a, DynamicAttributeId b) => a.Equals(b);

        public static bool operator !=(DynamicAttributeId a, DynamicAttributeId b) => !a.Equals(b);
    }

    /// <summary>
    /// Where an attribute's value comes from.
    /// </summary>
    public interface IDataConnector
    {
        string DisplayName { get; }
    }

    /// <summary>
    /// An attribute type.
    /// </summary>
    public interface IDynamicAttributeType
    {
        DynamicAttributeId Id { get; }
        string DisplayName { get; }
        Type DataType { get; }
        bool IsSystemAttribute { get; }
        IDataConnector DataConnector { get; }
    }

    /// <summary>
    /// An object type with its attribute types.
    /// </summary>
    public interface IDynamicObjectType
    {
        DynamicObjectTypeId Id { get; }
        string DisplayName { get; }
        IEnumerable<IDynamicAttributeType> Attributes { get; }
    }

    /// <summary>
    /// An object with attributes.
    /// </summary>
    public interface IDynamicObject
    {
        IDynamicObjectType ObjectType { get; }
        bool IsAttributeDeleted(DynamicAttributeId attributeId);
        object GetAttributeValue(DynamicAttributeId attributeId);
        string GetAttributeValueAsText(DynamicAttributeId attributeId);
    }

    /// <summary>
    /// The standard attribute types.
    /// </summary>
    public static class StandardAttributeIds
    {
        public static readonly DynamicAttributeId TypeOfEntity = new DynamicAttributeId(1);
        public static readonly DynamicAttributeId IsDeleted = new DynamicAttributeId(2);
        public static readonly DynamicAttributeId IsShownInAnImportedView = new DynamicAttributeId(3);
        public static readonly DynamicAttributeId VisibleInImportedViews = new DynamicAttributeId(4);
        public static readonly DynamicAttributeId PolygonCount = new DynamicAttributeId(5);
        public static readonly DynamicAttributeId Color = new DynamicAttributeId(6);
        public static readonly DynamicAttributeId DocumentName = new DynamicAttributeId(7);
        public static readonly DynamicAttributeId DocumentPageDocumentName = new DynamicAttributeId(8);
        public static readonly DynamicAttributeId DocumentPageNumber = new DynamicAttributeId(9);
        public static readonly DynamicAttributeId DocumentPageImage = new DynamicAttributeId(10);
        public static readonly DynamicAttributeId DocumentPageCount = new DynamicAttributeId(11);
        public static readonly DynamicAttributeId PublishedName = new DynamicAttributeId(12);
        public static readonly DynamicAttributeId SupplementalName = new DynamicAttributeId(13);
        public static readonly DynamicAttributeId OccurrenceName = new DynamicAttributeId(14);
        public static readonly DynamicAttributeId UseCount = new DynamicAttributeId(15);
        public static readonly DynamicAttributeId ViewName = new DynamicAttributeId(16);
    }

    /// <summary>
    /// An attribute type of the host's schema.
    /// </summary>
    internal class DynamicAttributeType : IDynamicAttributeType, IDataConnector
    {
        public DynamicAttributeType(DynamicAttributeId id, string displayName, Type dataType, bool isSystemAttribute)
        {
            Id = id;
            DisplayName = displayName;
            DataType = dataType;
            IsSystemAttribute = isSystemAttribute;
        }

        public DynamicAttributeId Id { get; }
        public string DisplayName { get; }
        public Type DataType { get; }
        public bool IsSystemAttribute { get; }

        /// <summary>
        /// Gets where the value comes from: the system, or the user's attributes of the model.
        /// </summary>
        public IDataConnector DataConnector => this;

        string IDataConnector.DisplayName => IsSystemAttribute ? "System" : "User";
    }

    /// <summary>
    /// An object type with its standard attribute types and the user attribute types registered so far.
    /// </summary>
    internal class DynamicObjectType : IDynamicObjectType
    {
        private readonly List<IDynamicAttributeType> attributes;

        public DynamicObjectType(int id, string displayName, params IDynamicAttributeType[] standardAttributes)
        {
            Id = new DynamicObjectTypeId(id);
            DisplayName = displayName;
            attributes = new List<IDynamicAttributeType>(standardAttributes);
        }

        public DynamicObjectTypeId Id { get; }
        public string DisplayName { get; }

        public IEnumerable<IDynamicAttributeType> Attributes
        {
            get
            {
                lock (attributes)
                {
                    return attributes.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets the user attribute type of that name, registering it when it is new.
        /// </summary>
        public IDynamicAttributeType RegisterUserAttribute(string name, Func<int> newId)
        {
            lock (attributes)
            {
                var type = attributes.FirstOrDefault(a => !a.IsSystemAttribute && a.DisplayName == name);
                if (type == null)
                {
                    type = new DynamicAttributeType(new DynamicAttributeId(newId()), name, typeof(string), false);
                    attributes.Add(type);
                }
                return type;
            }
        }
    }

    /// <summary>
    /// The standard object types.
    /// </summary>
    public static class StandardDynamicObjectTypes
    {
        private static readonly IDynamicAttributeType Name = SystemAttribute(StandardAttributeIds.PublishedName, "Name", typeof(string));
        private static readonly IDynamicAttributeType TypeOfEntity = SystemAttribute(StandardAttributeIds.TypeOfEntity, "Type of Entity", typeof(string));
        private static readonly IDynamicAttributeType IsDeleted = SystemAttribute(StandardAttributeIds.IsDeleted, "Is Deleted", typeof(bool));
        private static readonly IDynamicAttributeType UseCount = SystemAttribute(StandardAttributeIds.UseCount, "Use Count", typeof(int));
        private static readonly IDynamicAttributeType Color = SystemAttribute(StandardAttributeIds.Color, "Color", typeof(string));
        private static int lastUserAttributeId = 100;

        public static IDynamicObjectType ModelType { get; } = new DynamicObjectType(1, "Model", Name, TypeOfEntity, IsDeleted);

        public static IDynamicObjectType AssemblyType { get; } = new DynamicObjectType(2, "Assembly", Name, TypeOfEntity, IsDeleted, UseCount);

        public static IDynamicObjectType PartType { get; } = new DynamicObjectType(3, "Part", Name, TypeOfEntity, IsDeleted, UseCount, Color);

        public static IDynamicObjectType BodyType { get; } = new DynamicObjectType(4, "Body", Name, TypeOfEntity, IsDeleted);

        public static IDynamicObjectType InstanceType { get; } = new DynamicObjectType(5, "Instance", Name, TypeOfEntity, IsDeleted);

        public static IDynamicObjectType GdtType { get; } = new DynamicObjectType(6, "Gdt", Name, TypeOfEntity, IsDeleted);

        public static IDynamicObjectType SupplementalType { get; } = new DynamicObjectType(7, "Supplemental", Name, TypeOfEntity, IsDeleted);

        public static IDynamicObjectType ViewType { get; } = new DynamicObjectType(8, "View", Name, TypeOfEntity, IsDeleted,
            SystemAttribute(StandardAttributeIds.ViewName, "View Name", typeof(string)));

        public static IDynamicObjectType DocumentType { get; } = new DynamicObjectType(9, "Document", Name, TypeOfEntity, IsDeleted,
            SystemAttribute(StandardAttributeIds.DocumentName, "Document Name", typeof(string)),
            SystemAttribute(StandardAttributeIds.DocumentPageCount, "Page Count", typeof(int)));

        public static IDynamicObjectType DocumentPageType { get; } = new DynamicObjectType(10, "DocumentPage", Name, TypeOfEntity, IsDeleted,
            SystemAttribute(StandardAttributeIds.DocumentPageDocumentName, "Document Name", typeof(string)),
            SystemAttribute(StandardAttributeIds.DocumentPageNumber, "Page Number", typeof(int)),
            SystemAttribute(StandardAttributeIds.DocumentPageImage, "Image", typeof(System.Drawing.Bitmap)));

        /// <summary>
        /// Gets the object types of the model's collections; the body type is apart.
        /// </summary>
        public static IEnumerable<IDynamicObjectType> AllTypes { get; } = new[]
        {
            ModelType, AssemblyType, PartType, InstanceType, GdtType, SupplementalType, ViewType, DocumentType, DocumentPageType
        };

        /// <summary>
        /// Gets the object type of the id, or null.
        /// </summary>
        public static IDynamicObjectType TypeById(DynamicObjectTypeId id)
        {
            return AllTypes.Concat(new[] { BodyType }).FirstOrDefault(t => t.Id == id);
        }

        /// <summary>
        /// Gets the id of the object type's attribute of that display name (standard ones first), or the default id when there is none.
        /// </summary>
        public static DynamicAttributeId GetAttributeIdByAttributeName(DynamicObjectTypeId objectTypeId, string attributeName)
        {
            var attribute = TypeById(objectTypeId)?.Attributes.FirstOrDefault(a => a.DisplayName == attributeName);
            return attribute?.Id ?? default;
        }

        /// <summary>
        /// Gets the user attribute type of that name on the object type, registering it when it is new.
        /// </summary>
        internal static IDynamicAttributeType RegisterUserAttribute(IDynamicObjectType objectType, string name)
        {
            return ((DynamicObjectType)objectType).RegisterUserAttribute(name, () => System.Threading.Interlocked.Increment(ref lastUserAttributeId));
        }

        private static IDynamicAttributeType SystemAttribute(DynamicAttributeId id, string name, Type type) => new DynamicAttributeType(id, name, type, true);
    }
}
