// Stand-in for the VALRELIO runtime that the serialization library runs in: the system's
// supported cultures and the entity factory.
using System;
using System.Globalization;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Runtime.Core
{
    public class SystemInfo
    {
        private static readonly SystemInfo instance = new SystemInfo();

        public static SystemInfo Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The culture keys that multilingual texts and enum aliases are kept under.
        /// </summary>
        public string[] SupportedCultureKeys
        {
            get { return new string[] { "zh-CN", "en-US" }; }
        }

        public CultureInfo GetCulture(string key)
        {
            return CultureInfo.GetCultureInfo(key);
        }
    }
}

namespace VALRELIO.Runtime.Core.Loaders
{
    public static class EntityFactory
    {
        /// <summary>
        /// Creates the loaded class that carries [Business(fullName)], else a BaseEntity of that name.
        /// </summary>
        public static IEntity CreateEntity(string fullName)
        {
            Type type = BusinessAttribute.FindType(fullName, typeof(IEntity));
            return type != null ? (IEntity)Activator.CreateInstance(type) : new BaseEntity(fullName);
        }
    }
}
