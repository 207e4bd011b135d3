// Stand-in for the Selmevex Core host's dynamic object model (host program, not part of this repository).

using System;
using System.Collections.Generic;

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
    /// The standard object types.
    /// </summary>
    public static class StandardDynamicObjectTypes
    {
        public static IDynamicObjectType GdtType => throw new NotImplementedException("J1");

        public static IDynamicObjectType BodyType => throw new NotImplementedException("J1");

        public static IEnumerable<IDynamicObjectType> AllTypes => throw new NotImplementedException("J1");

        public static IDynamicObjectType TypeById(DynamicObjectTypeId id)
        {
            throw new NotImplementedException("J2");
        }

        public static DynamicAttributeId GetAttributeIdByAttributeName(DynamicObjectTypeId objectTypeId, string attributeName)
        {
            throw new NotImplementedException("J2");
        }
    }
}
