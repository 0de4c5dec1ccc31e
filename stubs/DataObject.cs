// Stand-in for the VALRELIO runtime that the serialization library runs in: the metadata
// registry, multilingual strings, dictionary entries and string lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.Metadata.Core;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Enums;

namespace VALRELIO.Runtime.DataObject
{
    /// <summary>
    /// Entity and enum metadata, registered in code and looked up by name.
    /// </summary>
    public class MetadataHelper
    {
        private static readonly MetadataHelper instance = new MetadataHelper();
        private readonly Dictionary<string, IEntityInfo> entities = new Dictionary<string, IEntityInfo>();
        private readonly Dictionary<string, IEnumInfo> enums = new Dictionary<string, IEnumInfo>();

        public static MetadataHelper Instance
        {
            get { return instance; }
        }

        public void Register(IEntityInfo entityInfo)
        {
            entities[entityInfo.FullName] = entityInfo;
        }

        public void Register(EnumInfo enumInfo)
        {
            enums[enumInfo.Name] = enumInfo;
        }

        public IEntityInfo GetEntityInfo(string name)
        {
            IEntityInfo info;
            if (name == null || !entities.TryGetValue(name, out info))
                throw new ArgumentException("no entity metadata is registered as " + name);
            return info;
        }

        public IEntityInfo GetEntityInfo(IEntity entity)
        {
            return GetEntityInfo(entity.GetTypeName());
        }

        public IEnumInfo GetEnumInfo(string typeName)
        {
            IEnumInfo info;
            if (typeName == null || !enums.TryGetValue(typeName, out info))
                throw new ArgumentException("no enum metadata is registered as " + typeName);
            return info;
        }
    }

    /// <summary>
    /// A text per culture key, enumerated as DictionaryEntry (culture key, text) in the order set.
    /// </summary>
    public class MultilingualString : IEnumerable
    {
        private readonly Dictionary<string, string> values;

        public MultilingualString(bool ignoreCase)
        {
            values = new Dictionary<string, string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        public int Count
        {
            get { return values.Count; }
        }

        public void SetValue(string value, string cultureKey)
        {
            values[cultureKey] = value;
        }

        public string GetValue(CultureInfo culture)
        {
            string value;
            return values.TryGetValue(culture.Name, out value) ? value : null;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (KeyValuePair<string, string> item in values)
                yield return new DictionaryEntry(item.Key, item.Value);
        }
    }

    public class DataDict
    {
        public DataDict(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }

        public string Value { get; private set; }
    }

    public class DataDictList : List<DataDict>
    {
        public void Add(string key, string value)
        {
            Add(new DataDict(key, value));
        }
    }

    /// <summary>
    /// A list of strings kept as one text, its items joined by SEPARATOR.
    /// </summary>
    public class StringList : List<string>
    {
        private const char SEPARATOR = ',';

        public string FullString
        {
            get { return string.Join(SEPARATOR.ToString(), this); }
        }

        public static StringList ValueOf(string fullString)
        {
            StringList list = new StringList();
            if (!string.IsNullOrEmpty(fullString))
                list.AddRange(fullString.Split(SEPARATOR));
            return list;
        }
    }
}
