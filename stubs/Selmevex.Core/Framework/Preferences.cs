// Stand-in for the Selmevex Core host's preference framework (host program, not part of this repository).

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>
    /// Names the option key under which a preference property can be set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PreferenceKeyAttribute : Attribute
    {
        public PreferenceKeyAttribute(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Gets the option key.
        /// </summary>
        public string Key { get; }

        public override string ToString() => Key;
    }

    /// <summary>
    /// Settings of an import or export format.
    /// </summary>
    public interface ICoreApplicationSettings
    {
        /// <summary>
        /// Lets a recipe visitor see and change the settings.
        /// </summary>
        void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor);
    }

    /// <summary>
    /// Settings stored by property name, with defaults from each property's DefaultSettingValue, and
    /// browsable states that can change per instance.
    /// </summary>
    [Serializable]
    public class CoreApplicationSettings : ICoreApplicationSettings, ICustomTypeDescriptor
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, bool> browsableStates = new Dictionary<string, bool>();

        /// <summary>
        /// Gets or sets a setting by its property name; an unset setting has its default value.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (!values.TryGetValue(propertyName, out var value))
                {
                    value = GetDefaultValue(GetType().GetProperty(propertyName));
                    values[propertyName] = value;
                }
                return value;
            }
            set => values[propertyName] = value;
        }

        /// <summary>
        /// Shows or hides a property in property grids.
        /// </summary>
        public void ChangeBrowsableState(string propertyName, bool browsable)
        {
            browsableStates[propertyName] = browsable;
        }

        /// <summary>
        /// Lets a recipe visitor see and change the settings; plain settings have nothing to visit.
        /// </summary>
        public virtual void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor)
        {
        }

        private static object GetDefaultValue(PropertyInfo property)
        {
            if (property == null)
            {
                return null;
            }
            var attribute = property.GetCustomAttribute<DefaultSettingValueAttribute>();
            var type = property.PropertyType;
            var text = attribute?.Value;
            if (text == null || (text.Length == 0 && type != typeof(string)))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return ConvertFromText(text, type);
        }

        /// <summary>
        /// Converts a setting's text to the property type: an integer is an ARGB value for colours,
        /// enums go by name, numbers are culture invariant.
        /// </summary>
        internal static object ConvertFromText(string text, Type type)
        {
            if (type == typeof(Color) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var argb))
            {
                return Color.FromArgb(argb);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes() => TypeDescriptor.GetAttributes(this, true);

        string ICustomTypeDescriptor.GetClassName() => TypeDescriptor.GetClassName(this, true);

        string ICustomTypeDescriptor.GetComponentName() => TypeDescriptor.GetComponentName(this, true);

        TypeConverter ICustomTypeDescriptor.GetConverter() => TypeDescriptor.GetConverter(this, true);

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() => TypeDescriptor.GetDefaultEvent(this, true);

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() => TypeDescriptor.GetDefaultProperty(this, true);

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) => TypeDescriptor.GetEditor(this, editorBaseType, true);

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() => TypeDescriptor.GetEvents(this, true);

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) => TypeDescriptor.GetEvents(this, attributes, true);

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() => ((ICustomTypeDescriptor)this).GetProperties(null);

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            var properties = TypeDescriptor.GetProperties(this, true)
                .Cast<PropertyDescriptor>()
                .Select(p => browsableStates.TryGetValue(p.Name, out var browsable)
                    ? TypeDescriptor.CreateProperty(p.ComponentType, p, new BrowsableAttribute(browsable))
                    : p)
                .Where(p => attributes == null || attributes.All(a => p.Attributes.Contains(a)))
                .ToArray();
            return new PropertyDescriptorCollection(properties);
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) => this;
    }
}
