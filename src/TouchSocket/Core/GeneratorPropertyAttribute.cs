using System;

namespace TouchSocket.Core
{
    /// <summary>
    /// 用于生成属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    class GeneratorPropertyAttribute : Attribute
    {
        /// <summary>
        /// 获取或设置一个值，该值指示目标类型。
        /// </summary>
        public Type TargetType { get; set; }

        /// <summary>
        /// 生成选项
        /// </summary>
        public PropertyGenerationOptions GenerationOptions { get; set; }

        /// <summary>
        /// 获取或设置一个值，该值指示是否执行操作模式
        /// </summary>
        public bool ActionMode { get; set; }
    }
}
