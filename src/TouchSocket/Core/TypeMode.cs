namespace TouchSocket.Core
{
    /// <summary>
    /// 类型模式
    /// </summary>
    enum TypeMode
    {
        /// <summary>
        /// 类型自身
        /// </summary>
        Self
    }
}
