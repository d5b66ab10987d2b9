namespace ModbusLink.Core;

/// <summary>
/// TCP 连接接口
/// </summary>
public interface ISocket
{
    /// <summary>
    /// 连接是否已建立
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// 发送数据
    /// </summary>
    void Write(byte[] buffer, int offset, int count);

    /// <summary>
    /// 异步读取数据
    /// </summary>
    Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
}
