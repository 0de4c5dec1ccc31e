// Stand-in for the VALRELIO runtime that the serialization library runs in: entity and enum
// metadata, the property data types, and the classes that a caller registers them with.
using System;
using System.Linq;
using System.Reflection;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Enums;

namespace VALRELIO.Runtime.Metadata.Model
{
    public enum BasicDataType
    {
        STRING_TYPE,
        INT_TYPE,
        DECIMAL_TYPE,
        DATETIME_TYPE,
        BOOLEAN_TYPE,
        STRING_LIST_TYPE,
        DATA_DICT_TYPE,
        DATA_DICT_LIST_TYPE,
        VALRELIO_ENUM_TYPE,
        VALRELIO_ENUM_LIST_TYPE,
        ENTITY_TYPE,
        ENTITY_INTERFACE_TYPE,
        ENTITY_VO_TYPE,
        POCO_TYPE
    }

    /// <summary>
    /// A property's type: its basic kind, and for entity, enum and POCO kinds the name of the
    /// entity, the enum type or the CLR type (a Type.GetType name).
    /// </summary>
    public class DataType
    {
        private readonly string basicRuntimeTypeName;
        private readonly bool isCollection;

        public DataType(BasicDataType basicType, string basicRuntimeTypeName = null, bool isCollection = false)
        {
            BasicType = basicType;
            this.basicRuntimeTypeName = basicRuntimeTypeName;
            this.isCollection = isCollection;
        }

        public BasicDataType BasicType { get; private set; }

        /// <summary>
        /// True for a list property and for the three list kinds.
        /// </summary>
        public bool IsCollection
        {
            get { return isCollection || CollectionInfo.IsListKind(BasicType); }
        }

        public string BasicRuntimeTypeName
        {
            get { return basicRuntimeTypeName ?? BasicRuntimeType?.FullName; }
        }

        /// <summary>
        /// The CLR type of a plain value or a POCO; null for the other kinds.
        /// </summary>
        public Type BasicRuntimeType
        {
            get
            {
                switch (BasicType)
                {
                    case BasicDataType.STRING_TYPE: return typeof(string);
                    case BasicDataType.INT_TYPE: return typeof(int);
                    case BasicDataType.DECIMAL_TYPE: return typeof(decimal);
                    case BasicDataType.DATETIME_TYPE: return typeof(DateTime);
                    case BasicDataType.BOOLEAN_TYPE: return typeof(bool);
                    case BasicDataType.POCO_TYPE: return Type.GetType(basicRuntimeTypeName);
                    default: return null;
                }
            }
        }
    }

    public interface IPropertyInfo
    {
        string Name { get; }

        DataType DataType { get; }

        bool IsMultilingual { get; }
    }

    public static class CollectionInfo
    {
        /// <summary>
        /// True for a string list, dictionary list or enum list property.
        /// </summary>
        public static bool IsCollectionProperty(IPropertyInfo property)
        {
            return IsListKind(property.DataType.BasicType);
        }

        internal static bool IsListKind(BasicDataType basicType)
        {
            return basicType == BasicDataType.STRING_LIST_TYPE
                || basicType == BasicDataType.DATA_DICT_LIST_TYPE
                || basicType == BasicDataType.VALRELIO_ENUM_LIST_TYPE;
        }
    }

    /// <summary>
    /// Names the entity or enum metadata that a class stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BusinessAttribute : Attribute
    {
        public BusinessAttribute(string metadataName)
        {
            MetadataName = metadataName;
        }

        public string MetadataName { get; private set; }

        /// <summary>
        /// The loaded concrete class of baseType that carries [Business(metadataName)], or null.
        /// </summary>
        internal static Type FindType(string metadataName, Type baseType)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    if (type == null || type.IsAbstract || !baseType.IsAssignableFrom(type)) continue;
                    BusinessAttribute attr = type.GetCustomAttribute<BusinessAttribute>(false);
                    if (attr != null && attr.MetadataName == metadataName) return type;
                }
            }
            return null;
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Entity
{
    public interface IEntityInfo
    {
        string FullName { get; }

        IPropertyInfo[] GetAllProperties();
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Enums
{
    public interface IEnumInfo
    {
        IEnumItemInfo GetItemByValue(int value);
    }

    public interface IEnumItemInfo
    {
        MultilingualString Alias { get; }
    }
}

namespace VALRELIO.Runtime.Metadata.Core
{
    /// <summary>
    /// Entity metadata, registered through MetadataHelper.Instance.Register.
    /// </summary>
    public class EntityInfo : IEntityInfo
    {
        private readonly IPropertyInfo[] properties;

        public EntityInfo(string fullName, params IPropertyInfo[] properties)
        {
            FullName = fullName;
            this.properties = properties;
        }

        public string FullName { get; private set; }

        public IPropertyInfo[] GetAllProperties()
        {
            return properties;
        }
    }

    public class EntityPropertyInfo : IPropertyInfo
    {
        public EntityPropertyInfo(string name, DataType dataType, bool isMultilingual = false)
        {
            Name = name;
            DataType = dataType;
            IsMultilingual = isMultilingual;
        }

        public string Name { get; private set; }

        public DataType DataType { get; private set; }

        public bool IsMultilingual { get; private set; }
    }

    /// <summary>
    /// Enum metadata, registered through MetadataHelper.Instance.Register: one item per bit value.
    /// </summary>
    public class EnumInfo : IEnumInfo
    {
        public EnumInfo(string name, params EnumItemInfo[] items)
        {
            Name = name;
            Items = items;
        }

        public string Name { get; private set; }

        public EnumItemInfo[] Items { get; private set; }

        public IEnumItemInfo GetItemByValue(int value)
        {
            return Items.FirstOrDefault(item => item.Value == value);
        }
    }

    public class EnumItemInfo : IEnumItemInfo
    {
        public EnumItemInfo(string name, int value, MultilingualString alias)
        {
            Name = name;
            Value = value;
            Alias = alias;
        }

        public string Name { get; private set; }

        public int Value { get; private set; }

        public MultilingualString Alias { get; private set; }
    }
}
