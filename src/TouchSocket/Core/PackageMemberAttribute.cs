using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    /// <summary>
    /// 打包成员特性，用于标记打包类型中的成员的索引。只有被此特性标记的成员才会被打包。<br/>
    /// 使用此特性时，需要显式声明<see cref="GeneratorPackageAttribute"/>特性。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.17.0")]
    class PackageMemberAttribute : Attribute
    {
        /// <summary>
        /// 行为
        /// </summary>
        public PackageBehavior Behavior { get; set; }

        /// <summary>
        /// 序列化时的索引。
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 转换类型
        /// </summary>
        public Type Converter { get; set; }
    }
}
