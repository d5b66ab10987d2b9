using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    /// <summary>
    /// 标记插件触发内容
    /// </summary>
    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.17.0")]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    sealed class PluginRaiseAttribute : Attribute
    {
        ///<inheritdoc/>
        public PluginRaiseAttribute(Type pluginType)
        {
            this.PluginType = pluginType;
        }

        /// <summary>
        /// 插件类型。
        /// </summary>
        public Type PluginType { get; }
    }
}
