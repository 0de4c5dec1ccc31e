using System;

namespace VALRELIO.Runtime.Serialization.Label
{
    /// <summary>
    /// 别名属性，可在实体类型定义中使用，用于控制实体成员的默认属性值及输出的别名
    ///     如：[XmlAlias("firstName", "XYZ")]
    ///     firstName为属性原来的名字，XYZ为默认属性值
    /// </summary>
    public class AliasAttribute : Attribute
    {
        /// <summary>
        /// Holds the alias name and an optional default value. DefaultValue is null when only the
        /// alias is given.
        /// </summary>
        private string _aliasName;
        private object _defaultValue;

        /// <summary>
        /// 用别名初始化对象
        /// </summary>
        /// <param name="aliasName">别名</param>
        public AliasAttribute(string aliasName)
        {
            this._aliasName = aliasName;
            _defaultValue = null;
        }

        /// <summary>
        /// 用别名与默认属性值初始化
        /// </summary>
        /// <param name="aliasName">别名</param>
        /// <param name="defaultValue">默认属性值</param>
        public AliasAttribute(string aliasName, object defaultValue)
        {
            this._aliasName = aliasName;
            this._defaultValue = defaultValue;
        }

        /// <summary>
        /// 获取别名
        /// </summary>
        public string AliasName
        {
            get { return this._aliasName; }
        }

        /// <summary>
        /// 获取实体类型的默认属性值
        /// </summary>
        public object DefaultValue
        {
            get { return this._defaultValue; }
        }
    }
}
