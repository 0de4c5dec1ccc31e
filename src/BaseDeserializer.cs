/*
 * Turns a serialized node tree back into runtime objects: metadata-driven entities, enums, data
 * dictionaries, arrays, collections, plain values and POCOs. ConvertObjectToObject dispatches on
 * the target type. The entity, POCO and per-property readers recurse back into it or into
 * ConvertObjectToMetadataSingleObject, so nested values are rebuilt depth first. How a node is
 * read (a property, a native value, the hash, reference and type markers) is left to subclasses
 * through the abstract accessors. One dictionary, kept for the instance's lifetime, maps each hash
 * marker to the object built from it, so a later node carrying that code as a reference resolves
 * to the same instance and shared or cyclic graphs come back intact.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.Core.Loaders;
using VALRELIO.Runtime.Metadata.Model.Entity;
using System.Reflection;
using System.ComponentModel;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.Serialization.Label;
using VALRELIO.Runtime.Common.Exceptions;
using VALRELIO.Runtime.Common.Utils;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Runtime.Serialization
{
    /// <summary>
    /// 反序列化基类
    /// </summary>
    internal abstract class BaseDeserializer
    {
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<BaseDeserializer>();
        /// <summary>
        /// Maps the hash marker of each entity, enum and POCO built so far to its result, so
        /// reference markers met later resolve to that same instance. It is never cleared, so codes
        /// from an earlier call on the same deserializer stay visible to later calls.
        /// </summary>
        private IDictionary<string, Object> _map;

        public BaseDeserializer()
        {
            _map = new Dictionary<string, Object>();
        }

        /// <summary>
        /// 输入应该是一个Entity对象
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public IEntity ConvertObjectToEntity(Object node, Type clazz)
        {
            // Resolves the metadata entity name from the target type, then delegates to the
            // name-based overload. An abstract class or interface has no name of its own, so the
            // node's type marker is used; if that marker is absent, entityName stays null and is
            // passed on as is.
            if (node == null) return null;

            String entityName = null;

            if (clazz.IsAbstract || clazz.IsInterface)
            {
                string type = GetTypeCode(node);
                if (!String.IsNullOrEmpty(type))
                {
                    entityName = type;
                }
            }
            else
            {
                // A concrete type must carry BusinessAttribute, whose MetadataName is the metadata
                // key; without it, attr is null and reading MetadataName throws
                // NullReferenceException.
                BusinessAttribute attr = (BusinessAttribute)Attribute.GetCustomAttribute(clazz, typeof(BusinessAttribute));
                entityName = attr.MetadataName;
            }

            return ConvertObjectToEntity(node, entityName);
        }

        /// <summary>
        /// 输入应该是一个Entity对象
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public IEntity ConvertObjectToEntity(Object obj, String entityName)
        {
            // The subclass throws unless the node is an object node, so the marker and property
            // reads below can index into it.
            ValidatorEntityIsJObject(obj, entityName);

            // A reference marker means the entity was already built from an earlier node that
            // carried this code as its hash, and the cached instance is returned without reading
            // any properties. A reference with no cached match is not an error here: it falls
            // through and a new entity is built from this node.
            string refCode = GetRefCode(obj);
            if (!String.IsNullOrEmpty(refCode))
            {
                if (_map.ContainsKey(refCode))
                    return (IEntity)_map[refCode];
            }

            //创建实体，并放入缓存
            IEntityInfo ei = MetadataHelper.Instance.GetEntityInfo(entityName);
            IEntity en = EntityFactory.CreateEntity(ei.FullName);

            // Caching happens before any property is read, so a nested node that refers back to
            // this entity in a cycle resolves to the same instance while it is still being filled.
            String hashCode = GetHasCode(obj);
            if (!String.IsNullOrEmpty(hashCode))
            {
                // If the hash is already registered, the earlier instance is returned and the
                // entity just created is discarded along with this node's properties.
                if (_map.ContainsKey(hashCode))
                    return (IEntity)_map[hashCode];
                else
                    _map.Add(hashCode, en);
            }

            //设置实体的各个属性
            IPropertyInfo[] props = ei.GetAllProperties();
            String propName;
            DataType dt;
            Object value;

            // The loop follows the metadata, not the node: each metadata property is looked up in
            // the node by name, and node keys with no matching property are never read.
            foreach (IPropertyInfo p in props)
            {
                propName = p.Name;

                dt = p.DataType;

                try
                {
                    // A property absent from the node yields null and leaves the entity's current
                    // value untouched, which differs from an explicit null marker handled just
                    // below.
                    value = GetEntityProperty(obj, propName);

                    if (value == null)
                        continue;

                    bool isSetNull = GetPropertyValueIsSetNull(value);

                    if (dt.IsCollection && isSetNull)
                    {
                        //集合对象不会为Null,null标记为跳过
                        continue;
                    }
                    // For a scalar, SetNull records that the input asked for null instead of
                    // leaving the property as it was.
                    if (isSetNull)
                    {
                        en.SetNull(propName);
                        continue;
                    }
                    if (dt.IsCollection)
                    {
                        IEnumerable arrayNode = null;
                        // A string list on an entity other than SimpleEntity is read from one
                        // native string through StringList.ValueOf, and arrayNode stays null so
                        // the branch below is skipped. A SimpleEntity reads it through
                        // GetArrayValue like any other collection.
                        if (dt.BasicType == BasicDataType.STRING_LIST_TYPE && !(en is SimpleEntity))
                        {
                            en[propName] = StringList.ValueOf(GetNativeValue(value) as string);
                        }
                        else
                            arrayNode = GetArrayValue(value);

                        // When the value is not an array, arrayNode is null and nothing is
                        // assigned to the property.
                        if (arrayNode != null)
                        {
                            // CollectionInfo-flagged properties get a newly built list assigned.
                            // Only the data-dictionary list and enum list kinds are handled, so
                            // any other flagged kind assigns nothing.
                            if (CollectionInfo.IsCollectionProperty(p))
                            {
                                if (dt.BasicType == BasicDataType.DATA_DICT_LIST_TYPE)
                                {
                                    DataDictList list = ConvertObjectToDataDictList(arrayNode);
                                    en[propName] = list;
                                }
                                else if (dt.BasicType == BasicDataType.VALRELIO_ENUM_LIST_TYPE)
                                {
                                    // EnumFactory supplies the list for the enum's runtime type
                                    // name, and items that parse to null are dropped.
                                    IGTPEnumList list = (IGTPEnumList)EnumFactory.GetList(dt.BasicRuntimeTypeName);
                                    foreach (object itemNode in arrayNode)
                                    {
                                        object item = GetVALRELIOEnumValue(itemNode, dt.BasicRuntimeTypeName);
                                        if (item != null)
                                            list.Add((VALRELIOEnum)item);
                                    }
                                    en[propName] = list;
                                }
                            }
                            else
                            {
                                // Other collections are filled in place: the entity's own list is
                                // fetched and each non-null converted item appended, so entries
                                // already in that list stay.
                                IList list = en.GetList(propName);

                                foreach (object itemNode in arrayNode)
                                {
                                    object item = ConvertObjectToMetadataSingleObject(itemNode, dt);
                                    if (item != null)
                                        list.Add(item);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A multilingual property is read as a per-locale node and replaces the
                        // whole value.
                        if (p.IsMultilingual)
                        {
                            MultilingualString property = ConvertObjectToMultiLanguage(value);
                            en[propName] = property;
                        }
                        else
                        {
                            // A scalar that converts to null is not assigned, so the entity keeps
                            // its prior value.
                            object property = ConvertObjectToMetadataSingleObject(value, dt);
                            if (property != null)
                                en[propName] = property;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure on any one property aborts the whole entity, wrapped with the
                    // property name so the error points at that field.
                    throw new SerializationException(e, SerializationErrorCode.DESERIALIZER_PROPERTY_IS_ERROT, propName);
                }
            }

            // Runs only after every property is set, so an override sees the filled entity
            // together with its metadata and source node.
            AfterDeserializeEntity(en, ei, obj);

            return en;
        }

        /// <summary>
        /// Dispatches on the target type. Order matters: entity, enum, dictionary types, arrays and
        /// collections are checked before plain values (IConvertible, Guid, TimeSpan and their
        /// nullable forms), and anything left over is treated as a POCO.
        /// </summary>
        public object ConvertObjectToObject(Object node, Type clazz)
        {
            if (node == null) return null;

            Object result = null;

            if (typeof(IEntity).IsAssignableFrom(clazz))
            {
                result = ConvertObjectToEntity(node, clazz);
            }
            else if (typeof(IEnum).IsAssignableFrom(clazz))
            {
                result = ConvertObjectToEnum(node, clazz);
            }
            else if (typeof(DataDict).IsAssignableFrom(clazz))
            {
                result = ConvertObjectToDataDict(node);
            }
            else if (typeof(DataDictList).IsAssignableFrom(clazz))
            {
                // The node is cast to IEnumerable, so a node that is not enumerable throws
                // InvalidCastException here.
                result = ConvertObjectToDataDictList((IEnumerable)node);
            }
            else if (clazz.IsArray)
            {
                result = ConvertObjectToArray(node, clazz);
            }
            else if (Helper.IsCollection(clazz))
            {
                result = ConvertObjectToCollection(node, clazz);
            }
            else if (typeof(IConvertible).IsAssignableFrom(clazz) || Helper.IsTextValue(clazz))
            {
                result = ConvertObjectToNativeObject(node, clazz);
            }
            else if (Nullable.GetUnderlyingType(clazz) != null)
            {
                // A nullable value is read as the value type it holds.
                result = ConvertObjectToObject(node, Nullable.GetUnderlyingType(clazz));
            }
            else
            {
                result = ConvertObjectToPocoObject(node, clazz);
            }

            return result;
        }

        /// <summary>
        /// Subclasses build a typed array from an array node. The JSON subclass converts each item
        /// back through ConvertObjectToObject and returns null for a non-array node.
        /// </summary>
        protected abstract Object ConvertObjectToArray(Object node, Type clazz);

        protected abstract IList ConvertObjectToCollection(Object node, Type clazz);





        protected VALRELIOEnum ConvertObjectToEnum(Object node, Type clazz)
        {
            if (node == null) return null;

            string typeName = null;

            // Only a concrete enum subclass supplies its name through BusinessAttribute. The base
            // VALRELIOEnum type, or any non-enum type, falls back to the node's "__type" field.
            if (typeof(VALRELIOEnum).IsAssignableFrom(clazz) && !clazz.Equals(typeof(VALRELIOEnum)))
            {
                BusinessAttribute attr = (BusinessAttribute)Attribute.GetCustomAttribute(clazz, typeof(BusinessAttribute));
                typeName = attr.MetadataName;
            }
            else
            {
                string type = GetTypeCode(node);
                if (!String.IsNullOrEmpty(type))
                    typeName = type;
            }

            // An enum written again is a reference to the hash of its first output.
            bool hasMarkers = CanCarryMarkers(node);
            // When the subclass says the node cannot carry markers, no marker is read and the enum
            // is neither looked up nor cached.
            string refCode = hasMarkers ? GetRefCode(node) : null;
            // A reference that is not cached yet is not an error; the node is then parsed as a
            // plain enum value.
            if (!String.IsNullOrEmpty(refCode) && _map.ContainsKey(refCode))
                return (VALRELIOEnum)_map[refCode];

            VALRELIOEnum result = GetVALRELIOEnumValue(node, typeName);
            // The parsed enum is cached only under a new hash, so the first node with that code
            // defines what later references return.
            string hashCode = hasMarkers ? GetHasCode(node) : null;
            if (!String.IsNullOrEmpty(hashCode) && !_map.ContainsKey(hashCode))
                _map.Add(hashCode, result);
            return result;
        }

        /// <summary>
        /// Whether the node can hold "__hash" and "__reference" markers.
        /// </summary>
        protected virtual bool CanCarryMarkers(object node)
        {
            // By default every node is treated as able to carry markers, so ConvertObjectToEnum
            // reads them without checking. The JSON subclass limits this to object nodes.
            return true;
        }

        /// <summary>
        /// Returns the text for one locale key. A null or empty result leaves that locale unset in
        /// ConvertObjectToMultiLanguage.
        /// </summary>
        protected abstract string GetMultiItemValue(object value, string localeKey);

        protected abstract object GetNativeValue(object node);

        /// <summary>
        /// Parses a node into an enum of the named type. It is also used per array item for enum
        /// lists and for enum-typed metadata properties, where no reference or hash handling
        /// applies.
        /// </summary>
        protected abstract VALRELIOEnum GetVALRELIOEnumValue(object node, string typeName);


        protected abstract object GetPropertyValue(object propNode);


        protected abstract string GetPropertyName(object propNode);

        /// <summary>
        /// A null return means the value is not an array, and ConvertObjectToEntity then assigns
        /// nothing.
        /// </summary>
        protected abstract IEnumerable GetArrayValue(object propertyValue);

        /// <summary>
        /// True for an explicit null in the input, as opposed to a missing property, which
        /// GetEntityProperty reports as null.
        /// </summary>
        protected abstract bool GetPropertyValueIsSetNull(object propertyValue);

        protected abstract object GetEntityProperty(object obj, String propName);

        /// <summary>
        /// hash引用代码
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        protected abstract string GetHasCode(Object obj);

        /// <summary>
        /// 引用代码
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        protected abstract string GetRefCode(Object obj);

        /// <summary>
        /// 类型代码
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        protected abstract string GetTypeCode(Object obj);


        /// <summary>
        /// 是否含有多语言子项
        /// </summary>
        /// <param name="multiValue"></param>
        /// <returns></returns>
        protected abstract bool CanConvertToMultiLanguage(object multiValue);

        /// <summary>
        /// 验证相关的实体对象是否是JObject/ExpandoObject
        /// </summary>
        protected abstract void ValidatorEntityIsJObject(object obj, string entityName);


        /// <summary>
        /// 将json类型转换为datadict对象
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected abstract Object ConvertObjectToDataDict(Object node);


        /// <summary>
        /// Each item is converted by the subclass and must come back as a DataDict, or the cast
        /// throws; its key and value are then added to the list in input order.
        /// </summary>
        protected DataDictList ConvertObjectToDataDictList(IEnumerable arrayValue)
        {
            DataDictList list = new DataDictList();

            foreach (object it in arrayValue)
            {
                DataDict item = (DataDict)ConvertObjectToDataDict(it);
                list.Add(item.Key, item.Value);
            }

            return list;
        }

        protected object ConvertObjectToPocoObject(Object node, Type clazz)
        {
            if (node == null) return null;

            //首先处理native类型值
            if (typeof(IConvertible).IsAssignableFrom(clazz) || clazz.Equals(typeof(object)))
            {
                // For IConvertible or object targets, a native value is returned only if it
                // already has the target type. For example, a JSON integer held as Int64 and read
                // into an Int32 target throws SerializationException instead of being converted. A
                // non-value node (GetNativeValue null) continues to the object path.
                Object value = GetNativeValue(node);
                if (value != null)
                {
                    if (clazz.IsInstanceOfType(value))
                        return value;
                    else
                    {
                        logger.WriteTraceLog(LogLevel.ERROR, "json对象反序列化实体对象失败[" + value + "]");
                        throw new SerializationException(SerializationErrorCode.JSON_DESERIALIZE_FAILURE, value, clazz);
                    }
                }
            }

            // Unlike an entity, a POCO whose reference code is not cached yet is an error:
            // ArgumentException naming the reference field.
            String refCode = GetRefCode(node);
            if (!String.IsNullOrEmpty(refCode))
            {
                if (_map.ContainsKey(refCode))
                    return _map[refCode];
                throw new ArgumentException(Helper.REFERENCE_FIELD);
            }

            string hashCode = GetHasCode(node);

            // The type needs a public parameterless constructor. The instance is cached before its
            // properties are read, so nested references back to it resolve. If the hash is already
            // cached, the new instance is dropped and the cached one returned.
            Object result = Activator.CreateInstance(clazz);

            if (!String.IsNullOrEmpty(hashCode))
            {
                if (_map.ContainsKey(hashCode)) 
                    return _map[hashCode];

                _map.Add(hashCode, result);
            }

            PropertyInfo[] props = clazz.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (PropertyInfo p in props)
            {
                bool isIgnore = Attribute.IsDefined(p, typeof(SerializerIgnoreAttribute));

                if (isIgnore)
                    continue;

                if (!p.CanWrite)
                    continue;

                bool p_is_set = false;

                AliasAttribute alias = (AliasAttribute)Attribute.GetCustomAttribute(p, typeof(AliasAttribute));
                String pName = alias != null ? alias.AliasName : p.Name;

                // The node is walked as a sequence of name/value items once per property, matching
                // the alias or property name case-insensitively; the first match wins.
                IEnumerable propArray = node as IEnumerable;

                String name = string.Empty;
                object propNode = null;

                foreach (var item in propArray)
                {
                    name = GetPropertyName(item);
                    if (string.Compare(pName, name, true) == 0)
                    {
                        p_is_set = true;
                        propNode = GetPropertyValue(item);
                        break;
                    }
                }

                if (p_is_set)
                {
                    Type pType = p.PropertyType;

                    // A present value is converted according to the property's declared type,
                    // recursing through the main dispatcher.
                    object pValue = ConvertObjectToObject(propNode, pType);
                    p.SetValue(result, pValue, null);
                }
                else
                {
                    // A missing property takes the alias default when one is given; otherwise the
                    // value set by the constructor stays.
                    object defaultValue = alias == null ? null : alias.DefaultValue;
                    if (defaultValue != null)
                        p.SetValue(result, defaultValue, null);
                }
            }

            return result;
        }

        protected MultilingualString ConvertObjectToMultiLanguage(Object property)
        {
            // The result starts empty, so a null input yields an empty multilingual string rather
            // than null.
            MultilingualString values = new MultilingualString(true);

            if (property == null) return values;

            SystemInfo si = SystemInfo.Instance;

            string[] supportedLocales = si.SupportedCultureKeys;

            bool isMulti = CanConvertToMultiLanguage(property);

            // A node that cannot hold per-locale entries, such as a bare value in the JSON
            // subclass, is logged and rejected.
            if (!isMulti)
            {
                logger.WriteTraceLog(LogLevel.ERROR, "多语言字段给定的值无法转成多语言对象[" + property + "]");
                throw new SerializationException(SerializationErrorCode.MULTILANGUAGE_VALUE_IS_ERROR, property);
            }

            // Only the system's supported locale keys are read. Other keys in the node are
            // ignored, and empty entries leave that locale unset.
            foreach (string type in supportedLocales)
            {
                string propVal = GetMultiItemValue(property, type);

                if (!String.IsNullOrEmpty(propVal))
                {
                    values.SetValue(propVal, type);
                }
            }

            return values;
        }

        protected object ConvertObjectToMetadataSingleObject(Object node, DataType dt)
        {
            if (node == null) return null;
            if (dt == null) return null;

            //处理非基本数据类型
            object value = null;

            BasicDataType bdt = dt.BasicType;
            String type = dt.BasicRuntimeTypeName;

            // The POCO type is resolved from the runtime type name with Type.GetType, which
            // searches only the calling assembly and the core library unless the name is
            // assembly-qualified.
            if (bdt == BasicDataType.POCO_TYPE)
            {
                value = ConvertObjectToPocoObject(node, Type.GetType(type));
            }
            else if (bdt == BasicDataType.VALRELIO_ENUM_TYPE)
            {
                // Enum values here are parsed directly, without the reference and hash handling of
                // ConvertObjectToEnum.
                value = GetVALRELIOEnumValue(node, type);
            }
            else if (bdt == BasicDataType.ENTITY_TYPE || bdt == BasicDataType.ENTITY_INTERFACE_TYPE || bdt == BasicDataType.ENTITY_VO_TYPE)
            {
                // All three entity kinds share the name-based path, using the runtime type name as
                // the metadata entity name.
                value = ConvertObjectToEntity(node, type);
            }
            else if (bdt == BasicDataType.DATA_DICT_TYPE)
            {
                value = ConvertObjectToDataDict(node);
            }
            else //这里处理基本数据类型
            {
                Type targetType = dt.BasicRuntimeType;

                value = ConvertObjectToNativeObject(node, targetType);
            }

            return value;
        }


        /// <summary>
        /// 将普通的类型对象转化为目标类型对象
        /// 这里应该不会涉及到字符和类型的相互转换
        /// </summary>
        /// <param name="node"></param>
        /// <param name="clazz"></param>
        /// <returns></returns>
        protected object ConvertObjectToNativeObject(Object node, Type clazz)
        {
            Object value = GetNativeValue(node);

            // Only a type whose direct base is System.Enum takes this path. Parsing accepts a
            // member name ignoring case or numeric text, so "red", "Red" or "2" all work for a
            // member Red = 2.
            if (clazz.BaseType == typeof(Enum))
            {
                value = Enum.Parse(clazz, value.ToString(), true);
            }
            else if (typeof(IConvertible).IsAssignableFrom(clazz))
            {
                try
                {
                    // Convert.ChangeType converts between convertible types, for example an Int64
                    // 5 to an Int32 5. On failure the attempt is logged and the original exception
                    // is rethrown.
                    value = Convert.ChangeType(value, clazz);
                }
                catch
                {
                    logger.WriteTraceLog(LogLevel.ERROR, "将对象[" + node + "]的值[" + value + "]反序列化成类型为[" + clazz + "]的对象失败。");
                    throw;
                }
            }
            else if (Helper.IsTextValue(clazz))
            {
                // Written as text, so parsed back from it.
                value = TypeDescriptor.GetConverter(clazz).ConvertFromInvariantString(value.ToString());
            }

            // Any other target type gets the raw native value back unconverted.
            return value;
        }

        /// <summary>
        /// A hook called after each entity's properties are filled; it does nothing by default.
        /// </summary>
        protected virtual void AfterDeserializeEntity(IEntity en, IEntityInfo ei,object obj)
        {
        }
    }
}
