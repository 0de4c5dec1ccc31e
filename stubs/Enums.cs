// Stand-in for the VALRELIO runtime that the serialization library runs in: flag enums
// parsed from their registered metadata.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.Metadata.Core;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Runtime.DataObject.Enums
{
    public interface IEnum
    {
        string Name { get; }

        int Value { get; }

        string TypeName { get; }
    }

    /// <summary>
    /// A value of a registered enum type: one bit per item, several bits for a composite value.
    /// </summary>
    public class VALRELIOEnum : IEnum
    {
        protected internal VALRELIOEnum()
        {
        }

        public string TypeName { get; internal set; }

        public int Value { get; internal set; }

        /// <summary>
        /// The item's name; a composite value joins its items' names with commas.
        /// </summary>
        public string Name
        {
            get { return string.Join(",", Items().Select(item => item.Name)); }
        }

        public bool IsComposite
        {
            get { return (Value & (Value - 1)) != 0; }
        }

        public VALRELIOEnum[] ToArray()
        {
            return Items().Select(item => EnumFactory.Create(TypeName, item.Value)).ToArray();
        }

        private IEnumerable<EnumItemInfo> Items()
        {
            EnumInfo info = (EnumInfo)MetadataHelper.Instance.GetEnumInfo(TypeName);
            return info.Items.Where(item => item.Value == Value || (item.Value != 0 && (Value & item.Value) == item.Value));
        }

        public static VALRELIOEnum operator |(VALRELIOEnum left, VALRELIOEnum right)
        {
            if ((object)left == null) return right;
            if ((object)right == null) return left;
            return EnumFactory.Create(left.TypeName, left.Value | right.Value);
        }
    }

    public interface IGTPEnumList : IEnumerable
    {
        void Add(VALRELIOEnum item);
    }

    internal class VALRELIOEnumList : List<VALRELIOEnum>, IGTPEnumList
    {
    }

    public static class EnumFactory
    {
        /// <summary>
        /// The item of the enum type with that name, as the loaded class that carries
        /// [Business(typeName)] where there is one.
        /// </summary>
        public static VALRELIOEnum Parse(string typeName, string name)
        {
            EnumInfo info = (EnumInfo)MetadataHelper.Instance.GetEnumInfo(typeName);
            EnumItemInfo item = info.Items.FirstOrDefault(i => i.Name == name);
            if (item == null)
                throw new ArgumentException("enum " + typeName + " has no item " + name);
            return Create(typeName, item.Value);
        }

        /// <summary>
        /// An empty list for enums of that type.
        /// </summary>
        public static IGTPEnumList GetList(string typeName)
        {
            MetadataHelper.Instance.GetEnumInfo(typeName);
            return new VALRELIOEnumList();
        }

        internal static VALRELIOEnum Create(string typeName, int value)
        {
            Type type = BusinessAttribute.FindType(typeName, typeof(VALRELIOEnum));
            VALRELIOEnum result = type != null ? (VALRELIOEnum)Activator.CreateInstance(type, true) : new VALRELIOEnum();
            result.TypeName = typeName;
            result.Value = value;
            return result;
        }
    }
}
