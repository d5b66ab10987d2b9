namespace TouchSocket.Core
{
    /// <summary>
    /// 打包行为
    /// </summary>
    enum PackageBehavior
    {
    }
}
