using System.Net.Sockets;
using ModbusLink.Core;

namespace ModbusLink.Socket;

/// <summary>
/// 基于 TcpClient 的 TCP 连接
/// </summary>
public class TcpSocket(string host, int port) : ISocket, IDisposable
{
    private readonly TcpClient _client = new(host, port);

    /// <summary>
    /// 连接是否已建立
    /// </summary>
    public bool IsOpen => _client.Connected;

    /// <summary>
    /// 发送数据
    /// </summary>
    public void Write(byte[] buffer, int offset, int count) => _client.GetStream().Write(buffer, offset, count);

    /// <summary>
    /// 异步读取数据
    /// </summary>
    public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        _client.GetStream().ReadAsync(buffer, offset, count, cancellationToken);

    /// <summary>
    /// 关闭连接
    /// </summary>
    public void Dispose() => _client.Dispose();
}
