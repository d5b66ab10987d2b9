namespace ModbusLink.Core;

/// <summary>
/// Modbus TCP 主机接口
/// </summary>
public interface IModbusTcpMaster
{
    /// <summary>
    /// 读取线圈状态（功能码 01）
    /// </summary>
    Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request);

    /// <summary>
    /// 写入单个线圈（功能码 05）或多个线圈（功能码 15）
    /// </summary>
    Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request);

    /// <summary>
    /// 读取保持寄存器（功能码 03）
    /// </summary>
    Task<ModbusResponse<TData>> ReadHoldingRegisters<TData>(ModbusRequest<TData> request) where TData : unmanaged;

    /// <summary>
    /// 读取输入寄存器（功能码 04）
    /// </summary>
    Task<ModbusResponse<TData>> ReadInputRegisters<TData>(ModbusRequest<TData> request) where TData : unmanaged;

    /// <summary>
    /// 写入单个保持寄存器（功能码 06）或多个保持寄存器（功能码 16）
    /// </summary>
    Task<ModbusResponse<TData>> WriteHoldingRegisters<TData>(ModbusRequest<TData> request) where TData : unmanaged;
}
