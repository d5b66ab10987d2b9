using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    /// <summary>
    /// 打包特性，用于打标需要生成打包的类型或结构体，只有打此包特性后，才会生成打包代码。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.17.0")]
    class GeneratorPackageAttribute : Attribute
    {
    }
}
