/*
 * Walks an object graph and builds an output tree. Entities are written from their metadata
 * properties and POCOs from their public readable properties; enums, lists and plain values have
 * their own writers. ConvertToObject dispatches on the runtime type, and the type-specific methods
 * recurse back into it for nested values. Subclasses supply the output shapes and how fields are
 * added. A dictionary kept for the instance's lifetime records each entity, enum and POCO already
 * written under a string code. The first write adds a hash marker, and a later write of the same
 * instance emits only a reference marker, so shared and cyclic references terminate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.Metadata.Model;
using System.Reflection;
using VALRELIO.Runtime.Serialization.Label;
using VALRELIO.Runtime.Common.Assert;
using VALRELIO.Runtime.Common.Exceptions;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.Metadata.Core;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Runtime.Serialization
{
    /// <summary>
    ///  序列化引擎基类：2014-06-12 对象的非打平形式序列化
    ///  </summary>
    internal abstract class BaseSerializer
    {
        /// <summary>
        /// Holds each written object under its code for the life of this serializer. Only the same
        /// instance, written again, becomes a reference.
        /// </summary>
        private IDictionary<string, Object> _map;

        protected BaseSerializer()
        {
            _map = new Dictionary<string, Object>();
        }

        /// <summary>
        /// The object's GetHashCode string, or, when another instance already holds that code, the
        /// code with a count appended, so two distinct objects never share one.
        /// </summary>
        private string GetHashCodeOf(Object targetObj)
        {
            string hashCode = targetObj.GetHashCode().ToString();
            // Example: if "42" already belongs to another object, the next candidate is "42-1",
            // then "42-2", until a free code or this object's own entry turns up. A repeat of the
            // same instance therefore finds its earlier code, as long as its GetHashCode has not
            // changed.
            for (int i = 1; _map.ContainsKey(hashCode) && !ReferenceEquals(_map[hashCode], targetObj); i++)
                hashCode = targetObj.GetHashCode() + "-" + i;
            return hashCode;
        }


        /// <summary>
        ///  入口方法：对象序列化调用
        /// </summary>
        /// <returns></returns>
        public object ConvertToObject(Object targetObj)
        {
            Object result = null;

            if (targetObj == null)
            {
                return null;
            }
            else if (targetObj is IEntity)
            {
                result = ConvertEntityToObject((IEntity)targetObj);
            }
            else if (targetObj is IEnum)
            {
                result = ConvertEnumToObject((IEnum)targetObj);
            }
            else if (targetObj is IList)
            {
                // Lists become array output, with each item dispatched again through this method.
                result = CollectionToObject(targetObj as IList);
            }
            else
            {
                Type targetClass = targetObj.GetType();

                // Plain convertible and text-convertible values are written natively; everything
                // else is walked as a POCO by reflection.
                if (typeof(IConvertible).IsAssignableFrom(targetClass) || Helper.IsTextValue(targetClass))
                {
                    //js原始类型转换
                    result = NativeObjectToObject(targetObj);
                }
                else
                {
                    //poco对象转换
                    result = PocoObjectToObject(targetObj);
                }
            }

            return result;
        }

        /// <summary>
        /// The first time an enum is seen its output gets hash and type fields. A repeat gets only a
        /// reference marker.
        /// </summary>
        public object ConvertEnumToObject(IEnum iEnum)
        {
            String hashCode = GetHashCodeOf(iEnum);
            // On a repeat, the reference marker goes into a fresh result object, and the enum's
            // full output is never built.
            object result = ResultObject;

            //判断是否循环性引用
            if (_map.ContainsKey(hashCode))
            {
                AddRefObject(result, hashCode);
                return result;
            }
            else
                _map.Add(hashCode, iEnum);

            // The first time, the placeholder is replaced by the subclass's enum output, which
            // then receives the hash and type fields.
            result = VALRELIOEnumToObject(iEnum);
            AddHashField(result, hashCode);

            string type = iEnum.TypeName;

            AddTypeField(result, type);

            return result;
        }
        /// <summary>
        /// Writes an entity in full once and as a reference afterwards. The code is registered
        /// before any property is written, so a property that leads back to this entity emits a
        /// reference instead of recursing forever. Hash and type fields come first, then each
        /// metadata property that has a value.
        /// </summary>
        public object ConvertEntityToObject(IEntity iEntity)
        {
            String hashCode = GetHashCodeOf(iEntity);
            object result = ResultObject;

            //判断是否循环性引用
            if (_map.ContainsKey(hashCode))
            {
                AddRefObject(result, hashCode);
                return result;
            }
            else
                _map.Add(hashCode, iEntity);

            AddHashField(result, hashCode);

            string type = iEntity.GetTypeName();

            AddTypeField(result, type);

            //添加实体的属性
            IEntityInfo ei = MetadataHelper.Instance.GetEntityInfo(iEntity);
            IPropertyInfo[] properties = ei.GetAllProperties();
            Object obj = null;
            foreach (IPropertyInfo p in properties)
            {
                obj = null;

                string propName = p.Name;
                DataType dataType = p.DataType;

                // Properties flagged null and properties whose value is null are both left out of
                // the output.
                bool isSetNull = iEntity.IsNull(propName);
                if (isSetNull)
                {
                    continue;
                }

                object propValue = iEntity[propName];

                if (propValue == null)
                {
                    continue;
                }

                // CollectionInfo-flagged properties use the dedicated writers for string lists,
                // data-dictionary lists and enum lists. Any other flagged kind leaves obj null, so
                // the property is not written.
                if (CollectionInfo.IsCollectionProperty(p))
                {
                    if (dataType.BasicType == BasicDataType.STRING_LIST_TYPE)
                    {
                        obj = StringListPropertyToObject((StringList)propValue);
                    }
                    else if (dataType.BasicType == BasicDataType.DATA_DICT_LIST_TYPE)
                    {
                        obj = DataDictPropertyToObject((DataDictList)propValue);
                    }
                    else if (dataType.BasicType == BasicDataType.VALRELIO_ENUM_LIST_TYPE)
                    {
                        obj = VALRELIOEnumListPropertyToObject((IGTPEnumList)propValue);
                    }
                }
                else if (propValue is IList || (dataType != null && dataType.IsCollection))
                {
                    // Other list values, and any property the metadata marks as a collection, are
                    // written item by item using the property's data type.
                    obj = ArrayPropertyToObject(dataType, propValue);
                }
                else if (p.IsMultilingual)
                {
                    // A multilingual property must hold a MultilingualString, or this cast throws.
                    MultilingualString i18n = (MultilingualString)propValue;
                    obj = MultiLanguagePropertyToObject(i18n);
                }
                else
                {
                    obj = MetadataSingleObjectPropertyToObject(propValue, dataType);
                }
                //添加到实体
                if (obj != null)
                    AddPropertyObjectToResultObject(result, propName, obj);
            }

            return result;
        }

        protected abstract void ArrayObjectAddItem(object resultObj, object subObject);

        /// <summary>
        /// Read once for each array written, and that value is then filled item by item.
        /// </summary>
        protected abstract object ArrayObject { get; }





        protected object ArrayPropertyToObject(DataType dataType, Object propValue)
        {
            // An empty or non-list value still yields an empty array object. Null items are
            // skipped rather than written.
            object array = ArrayObject;

            IList list = propValue as IList;
            if (list != null && list.Count > 0)
            {
                foreach (object item in list)
                {
                    if (item != null)
                    {
                        object val = MetadataSingleObjectPropertyToObject(item, dataType);
                        ArrayObjectAddItem(array, val);
                    }
                }
            }

            return array;
        }

        protected object MetadataSingleObjectPropertyToObject(Object propValue, DataType dataType)
        {
            BasicDataType bdt = dataType.BasicType;
            object resultValue = null;

            switch (bdt)
            {
                case BasicDataType.VALRELIO_ENUM_TYPE:
                    // Enum-typed properties are written directly, with no hash or type marker, so
                    // they are not tracked for references. The deserializer reads them with
                    // GetVALRELIOEnumValue, which also ignores markers.
                    resultValue = VALRELIOEnumToObject(propValue as IEnum);
                    break;
                case BasicDataType.ENTITY_INTERFACE_TYPE:
                case BasicDataType.ENTITY_VO_TYPE:
                case BasicDataType.ENTITY_TYPE:
                    // Entity values go through ConvertEntityToObject and take part in reference
                    // tracking.
                    resultValue = ConvertEntityToObject((IEntity)propValue);
                    break;
                case BasicDataType.DATA_DICT_TYPE:
                    DataDict dd = (DataDict)propValue;
                    resultValue = ConvertDataDictToObject(dd.Key, dd.Value);
                    break;
                case BasicDataType.POCO_TYPE:
                    // POCO values are tracked as well, through PocoObjectToObject.
                    resultValue = PocoObjectToObject(propValue);
                    break;
                default:
                    resultValue = NativeObjectToObject(propValue);
                    break;
            }

            return resultValue;
        }

        /// <summary>
        /// Read once for each object written, and that value is then filled with fields or a
        /// reference marker.
        /// </summary>
        protected abstract object ResultObject { get; }




        protected abstract object NativeObjectToObject(Object propValue);

        protected abstract object VALRELIOEnumToObject(IEnum enumValue);

        protected abstract object MultiLanguagePropertyToObject(MultilingualString i18n);

        protected abstract void AddPropertyObjectToResultObject(Object resultObj, String propName, Object propertyObject);

        protected abstract void AddTypeField(Object resultObj, String typeName);

        protected abstract void AddHashField(Object resultObj, String hashCode);

        protected abstract void AddRefObject(Object resultObj, String hashCode);

        protected abstract object StringListPropertyToObject(StringList propValue);

        protected abstract object DataDictPropertyToObject(DataDictList propValue);


        protected abstract object ConvertDataDictToObject(String key, String value);

        protected abstract object VALRELIOEnumListPropertyToObject(IGTPEnumList propValue);

        protected object PocoObjectToObject(Object targetObj)
        {
            object result = ResultObject;

            // An entity reached this way is written from its metadata instead of by reflection.
            if (targetObj is IEntity)
            {
                return ConvertEntityToObject((IEntity)targetObj);
            }

            //将此实体放入缓存，以解决循环调用的问题
            String hashCode = GetHashCodeOf(targetObj);
            if (_map.ContainsKey(hashCode))
            {
                AddRefObject(result, hashCode);
                return result;
            }
            else
                _map.Add(hashCode, targetObj);

            AddHashField(result, hashCode);


            Type clazz = targetObj.GetType();

            PropertyInfo[] props = clazz.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            Object propValue = null;

            foreach (PropertyInfo p in props)
            {
                bool isIgnore = Attribute.IsDefined(p, typeof(SerializerIgnoreAttribute));

                if (isIgnore)
                    continue;

                if (!p.CanRead)
                    continue;

                AliasAttribute alias = (AliasAttribute)Attribute.GetCustomAttribute(p, typeof(AliasAttribute));

                String pName = alias != null ? alias.AliasName : p.Name;
                Object defaultValue = alias != null ? alias.DefaultValue : null;

                Object val = p.GetValue(targetObj, null);
                // A value equal to the alias default is omitted, and the deserializer fills that
                // default back in when the property is missing. Null values are omitted too.
                if (val == null || val.Equals(defaultValue)) continue;

                if (val is IList)
                {
                    propValue = CollectionToObject(val as IList);
                }
                else
                {
                    propValue = ConvertToObject(val);
                }

                if (propValue != null)
                    AddPropertyObjectToResultObject(result, pName, propValue);
            }

            return result;
        }

        protected object CollectionToObject(IList iterable)
        {
            // Unlike ArrayPropertyToObject, a null item is still added: ConvertToObject returns
            // null for it, which keeps item positions in the output.
            object array = ArrayObject;

            if (iterable != null)
            {
                foreach (object item in iterable)
                {
                    object val = ConvertToObject(item);
                    ArrayObjectAddItem(array, val);
                }
            }

            return array;
        }
    }
}
