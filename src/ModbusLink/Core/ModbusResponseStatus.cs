namespace ModbusLink.Core;

/// <summary>
/// Modbus 响应状态，1 至 4 为 Modbus 异常码
/// </summary>
public enum ModbusResponseStatus
{
    /// <summary>
    /// 成功
    /// </summary>
    Success = 0,

    /// <summary>
    /// 非法功能
    /// </summary>
    IllegalFunction = 1,

    /// <summary>
    /// 非法数据地址
    /// </summary>
    IllegalDataAddress = 2,

    /// <summary>
    /// 非法数据值
    /// </summary>
    IllegalDataValue = 3,

    /// <summary>
    /// 从站设备故障
    /// </summary>
    SlaveDeviceFailure = 4,

    /// <summary>
    /// 通信错误
    /// </summary>
    CommunicationError = -1
}
