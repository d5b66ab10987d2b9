namespace ModbusLink.Core;

/// <summary>
/// Modbus 响应
/// </summary>
public class ModbusResponse<T>
{
    private ModbusResponse() { }

    /// <summary>
    /// 响应状态
    /// </summary>
    public ModbusResponseStatus Status { get; private init; }

    /// <summary>
    /// 响应数据
    /// </summary>
    public T[] Data { get; private init; }

    /// <summary>
    /// 请求帧
    /// </summary>
    public byte[] RequestPdu { get; private init; }

    /// <summary>
    /// 响应帧
    /// </summary>
    public byte[] ResponsePdu { get; private init; }

    /// <summary>
    /// 原始响应
    /// </summary>
    public string RawResponsePdu { get; private init; }

    /// <summary>
    /// 通信异常
    /// </summary>
    public Exception Error { get; private init; }

    /// <summary>
    /// 成功响应
    /// </summary>
    public static ModbusResponse<T> Success(T[] data, byte[] requestPdu, byte[] responsePdu, string rawResponsePdu) =>
        new() { Status = ModbusResponseStatus.Success, Data = data, RequestPdu = requestPdu, ResponsePdu = responsePdu, RawResponsePdu = rawResponsePdu };

    /// <summary>
    /// 设备异常响应
    /// </summary>
    public static ModbusResponse<T> ProtocolError(ModbusResponseStatus status, byte[] requestPdu, byte[] responsePdu, string rawResponsePdu) =>
        new() { Status = status, RequestPdu = requestPdu, ResponsePdu = responsePdu, RawResponsePdu = rawResponsePdu };

    /// <summary>
    /// 通信错误响应
    /// </summary>
    public static ModbusResponse<T> CommunicationError(Exception error, string rawResponsePdu) =>
        new() { Status = ModbusResponseStatus.CommunicationError, Error = error, RawResponsePdu = rawResponsePdu };
}
