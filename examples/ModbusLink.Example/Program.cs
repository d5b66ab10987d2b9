/*
 * Runs a fixed sequence against the Modbus TCP device named by the first two command-line
 * arguments, host then port. Coils, ushort holding registers and a float holding register are each
 * written and then read back, and input registers are read last. Each call finishes before the
 * next one starts.
 */
using ModbusLink.Core;
using ModbusLink.Socket;

using var socket = new TcpSocket(args[0], int.Parse(args[1]));
var master = new ModbusTcpMaster(socket);

Print("WriteCoils", await master.WriteCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0, DataLen = 3, DataValues = [true, false, true] }));
Print("ReadCoils", await master.ReadCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0, DataLen = 3 }));
Print("WriteHoldingRegisters<ushort>", await master.WriteHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataLen = 2, DataValues = [1234, 5678] }));
Print("ReadHoldingRegisters<ushort>", await master.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataLen = 2 }));
// DataLen counts float values, not registers, so this one float covers registers 10 and 11.
Print("WriteHoldingRegisters<float>", await master.WriteHoldingRegisters(new ModbusRequest<float> { DeviceAdd = 1, StartAdd = 10, DataLen = 1, DataValues = [3.14f] }));
Print("ReadHoldingRegisters<float>", await master.ReadHoldingRegisters(new ModbusRequest<float> { DeviceAdd = 1, StartAdd = 10, DataLen = 1 }));
Print("ReadInputRegisters<ushort>", await master.ReadInputRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataLen = 3 }));

static void Print<T>(string call, ModbusResponse<T> response)
{
    Console.WriteLine($"{call}: {response.Status} [{string.Join(", ", response.Data ?? [])}] {response.Error?.Message}");
    // A failed call sets exit code 1, but the calls after it still run.
    if (response.Status != ModbusResponseStatus.Success)
        Environment.ExitCode = 1;
}
