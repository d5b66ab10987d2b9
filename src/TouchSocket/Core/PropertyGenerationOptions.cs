namespace TouchSocket.Core
{
    /// <summary>
    /// 属性生成选项
    /// </summary>
    enum PropertyGenerationOptions
    {
    }
}
