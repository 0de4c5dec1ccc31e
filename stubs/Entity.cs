// Stand-in for the VALRELIO runtime that the serialization library runs in: the entity
// interfaces and one entity class that keeps its values by property name.
using System;
using System.Collections;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Runtime.DataObject.Entity
{
    public interface IEntity
    {
        object this[string propName] { get; set; }

        void SetNull(string propName);

        bool IsNull(string propName);

        /// <summary>
        /// The list held for the property, created empty when it has none.
        /// </summary>
        IList GetList(string propName);

        string GetTypeName();
    }

    /// <summary>
    /// The runtime's flat entity kind; this stand-in creates none.
    /// </summary>
    public abstract class SimpleEntity
    {
    }

    public interface IBaseEntity : IEntity
    {
        ChangeSummary GetChangeSummary();
    }

    public interface IEntityMergeable
    {
        void Delete();

        void SetCreated();
    }

    public enum EntityState
    {
        Normal,
        Created,
        Deleted
    }

    public class ChangeSummary
    {
        public EntityState State { get; internal set; }
    }

    /// <summary>
    /// An entity of the metadata named by GetTypeName(). A subclass takes that name from its
    /// [Business] attribute. GetHashCode is the object's own.
    /// </summary>
    public class BaseEntity : IBaseEntity, IEntityMergeable
    {
        private readonly string typeName;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> nulls = new HashSet<string>();
        private readonly ChangeSummary changeSummary = new ChangeSummary();

        protected BaseEntity()
        {
            typeName = ((BusinessAttribute)Attribute.GetCustomAttribute(GetType(), typeof(BusinessAttribute))).MetadataName;
        }

        public BaseEntity(string typeName)
        {
            this.typeName = typeName;
        }

        public object this[string propName]
        {
            get
            {
                object value;
                return values.TryGetValue(propName, out value) ? value : null;
            }
            set
            {
                values[propName] = value;
                nulls.Remove(propName);
            }
        }

        public void SetNull(string propName)
        {
            values.Remove(propName);
            nulls.Add(propName);
        }

        public bool IsNull(string propName)
        {
            return nulls.Contains(propName);
        }

        public IList GetList(string propName)
        {
            IList list = this[propName] as IList;
            if (list == null)
            {
                list = new List<object>();
                this[propName] = list;
            }
            return list;
        }

        public string GetTypeName()
        {
            return typeName;
        }

        public ChangeSummary GetChangeSummary()
        {
            return changeSummary;
        }

        public void Delete()
        {
            changeSummary.State = EntityState.Deleted;
        }

        public void SetCreated()
        {
            changeSummary.State = EntityState.Created;
        }
    }
}
