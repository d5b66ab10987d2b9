namespace ModbusLink.Core;

/// <summary>
/// Modbus 请求
/// </summary>
public class ModbusRequest<T>
{
    /// <summary>
    /// 设备地址
    /// </summary>
    public byte DeviceAdd { get; set; }

    /// <summary>
    /// 起始地址
    /// </summary>
    public ushort StartAdd { get; set; }

    /// <summary>
    /// 数据长度
    /// </summary>
    public ushort DataLen { get; set; }

    /// <summary>
    /// 写入的数据
    /// </summary>
    public T[] DataValues { get; set; }
}
