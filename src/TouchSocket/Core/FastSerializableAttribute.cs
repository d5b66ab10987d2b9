/*
 * Class-level attribute, which may be applied several times to one class, that records a type and
 * a TypeMode, both set once by a constructor and read-only afterward.
 */
using System;

namespace TouchSocket.Core
{
    /// <summary>
    /// 序列化，此特性在构造函数中生成函数。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    class FastSerializableAttribute : Attribute
    {
        /// 构造函数
        public FastSerializableAttribute(Type type, TypeMode typeMode)
        {
            this.Type = type;
            this.TypeMode = typeMode;
        }

        public Type Type { get; }

        /// <summary>
        /// Chains to the two-argument constructor, so leaving out the mode stores TypeMode.Self.
        /// </summary>
        public FastSerializableAttribute(Type type) : this(type, TypeMode.Self)
        {
        }

        public TypeMode TypeMode { get; }
    }
}
