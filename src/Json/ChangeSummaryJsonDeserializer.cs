/*
 * Deserializes entities marked with a change summary and, once each entity is built, applies the
 * state named in the node's __state field. ConvertToObject rejects any target type not assignable
 * to IEntity before passing the node to the base ConvertObjectToEntity. AfterDeserializeEntity
 * overrides the base post-processing step. Created and deleted states are applied through
 * IEntityMergeable, while modified, normal, null and unrecognised states leave the entity as it
 * was built.
 */
using System;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.Metadata.Model.Entity;
using Newtonsoft.Json.Linq;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Runtime.Serialization.Json
{
    internal class ChangeSummaryJsonDeserializer : JsonDeserializer
    {
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<ChangeSummaryJsonDeserializer>();
        private const string MODIFIED_LIST_FIELD = "__modified";
        private const string STATE_FIELD = "__state";
        private const string STATE_MODIFIED = "modified";
        private const string STATE_DELETED = "deleted";
        private const string STATE_CREATED = "created";
        private const string STATE_NORMAL = "normal";


        public object ConvertToObject(JContainer node, Type clazz)
        {
            //单纯的对象需要带类型，不带类型就认为是普通的字符串
            if (!typeof(IEntity).IsAssignableFrom(clazz))
            {
                logger.WriteTraceLog(LogLevel.Error, "json对象反序列化为" + typeof(IEntity).GetType().Name + "类型实体对象失败");
                throw new SerializationException(SerializationErrorCode.JSON_DESERIALIZE_FAILURE, typeof(IEntity).GetType().Name);
            }
            return ConvertObjectToEntity(node, clazz);
        }

        /// <summary>
        /// 将实体由关系数据库中的变更细节映射到json对象时的 后置处理
        /// 把变化对象关系数据库中的状态信息被应用到实体上
        /// </summary>
        /// <param name="en">在前置处理过程中被实例化的实体对象</param>
        /// <param name="ei">实体元数据</param>
        /// <param name="node">json的根节点</param>
        protected override void AfterDeserializeEntity(IEntity en, IEntityInfo ei, object node)
        {
            // Entities that are not IBaseEntity get no state applied.
            if (!(en is IBaseEntity)) return;
            var bEntity = (IBaseEntity)en;
            bEntity.GetChangeSummary();

            // node arrives as object and must be a JToken. A missing __modified gives null and
            // skips the loop.
            JToken modifiedListJson = ((JToken)node)[MODIFIED_LIST_FIELD];

            if (modifiedListJson != null && modifiedListJson is JArray)
            {
                JArray arr = (JArray)modifiedListJson;
                // The foreach casts each element to JValue, so an object or array element throws
                // InvalidCastException. A JSON null element throws on ToString.
                foreach (JValue nameNode in arr)
                {
                    String key = nameNode.Value.ToString();
                }
            }

            string entityState = null;
            // A missing "__state" falls back to "normal". A state that is present but not a JValue
            // is treated the same way, and a JSON null leaves the entity untouched.
            JValue stateValue = ((JToken)node)[STATE_FIELD] as JValue;
            if (stateValue != null)
            {
                entityState = stateValue.Value?.ToString();
            }
            else
            {
                entityState = STATE_NORMAL;
            }

            // Matching ignores case, so Deleted or CREATED also count. A state matching none of
            // the three falls past all checks.
            if (STATE_MODIFIED.Equals(entityState, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (STATE_DELETED.Equals(entityState, StringComparison.OrdinalIgnoreCase))
            {
                ((IEntityMergeable)bEntity).Delete();
                return;
            }
            if (STATE_CREATED.Equals(entityState, StringComparison.OrdinalIgnoreCase))
            {
                ((IEntityMergeable)bEntity).SetCreated();
                return;
            }

        }
    }
}
