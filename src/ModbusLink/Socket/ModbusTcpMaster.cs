/*
 * Acts as a Modbus TCP client over an ISocket. Each public read or write method checks its request
 * and builds a frame whose first byte is the unit id. WrapWithMbap then splits that frame into a
 * 7-byte MBAP header and a function-code PDU, and the method awaits SendRequest for the reply.
 * SendRequest holds _requestLock for one write-then-read exchange, checks that the reply's
 * transaction id matches, and returns the reply as the unit id followed by the PDU. Callers check
 * that reply for an exception frame, the unit id and the function code before decoding. Register
 * values are split into, and rebuilt from, 16-bit registers with the high word and high byte
 * first, and every failure inside a public method comes back as a CommunicationError result rather
 * than an exception.
 */
using ModbusLink.Core;

namespace ModbusLink.Socket;

/// <summary>
/// Modbus TCP 主机类（瘦方法层）：仅负责“构建 PDU → 包装 MBAP → 发送接收 → 解析响应”。
/// </summary>
public class ModbusTcpMaster(ISocket connection) : IModbusTcpMaster
{
    // TCP 连接句柄，负责实际通信
    private readonly ISocket _socket = connection ?? throw new ArgumentNullException(nameof(connection), "TCP 连接对象不能为空");

    // 事务ID计数器，用于标识每个请求
    private ushort _transactionId;

    // 线程锁，确保事务ID的线程安全
    private readonly object _lockObject = new();

    // 请求锁，确保每个请求与其响应成对收发
    private readonly SemaphoreSlim _requestLock = new(1, 1);


    /// <summary>
    /// 读取线圈状态（功能码 01）
    /// </summary>
    public async Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request)
    {
        // The connection check runs before the null check. Because the constructor never leaves
        // _socket null, the null-conditional here only ever tests IsOpen.
        try
        {
            // 检查连接状态
            if (!_socket?.IsOpen ?? false)
                throw new InvalidOperationException("TCP 连接未建立");

            // 参数校验
            if (request == null)
                throw new ArgumentNullException(nameof(request), "请求参数不能为空");

            // A zero count is rejected before any frame is built, so nothing goes on the wire for
            // an empty read.
            if (request.DataLen == 0)
                throw new ArgumentException("读取数据长度不能为0", nameof(request.DataLen));

            // 严格不覆盖 Request：只构建 PDU/MBAP + 发送 + 解析响应
            var (mbap, pdu) = BuildReadPdu(request.DeviceAdd, 0x01, request.StartAdd, request.DataLen);

            // 发送请求并接收响应
            var response = await SendRequest(mbap, pdu);

            // Coils arrive packed LSB first after the unit id, function code and byte count: coil
            // i is bit i % 8 of byte 3 + i / 8, so coil 10 is bit 2 of response byte 4.
            static bool[] ParseCoils(byte[] buffer, int dataLen)
            {
                // 解析响应数据
                // 响应格式：设备地址(1) + 功能码(1) + 字节计数(1) + 数据(N)
                var coils = new bool[dataLen];

                // 解析每个线圈的状态
                for (int i = 0; i < dataLen; i++)
                {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    coils[i] = (buffer[3 + byteIndex] & (1 << bitIndex)) != 0;
                }

                return coils;
            }

            // 基础 Modbus 异常帧检测: 响应第二字节最高位为 1 表示异常 (0x80 | FC)
            if (response.Length >= 3 && (response[1] & 0x80) != 0)
            {
                // The exception code in the third byte is cast straight to ModbusResponseStatus,
                // and the request is reported as the full MBAP header plus PDU exactly as sent.
                // The exception test runs before the length check, so a two-byte exception reply
                // falls through to the unit and function check below and fails there.
                return ModbusResponse<bool>.ProtocolError(
                    (ModbusResponseStatus)response[2],
                    requestPdu: mbap.Concat(pdu).ToArray(),
                    responsePdu: response,
                    rawResponsePdu: string.Empty
                );
            }

            // 检查响应长度
            if (response.Length < 2)
                throw new InvalidOperationException("响应数据长度不足");

            // 检查响应数据
            if (response[0] != request.DeviceAdd || response[1] != 0x01)
                throw new InvalidOperationException($"响应数据错误: 设备地址={response[0]}, 功能码={response[1]}");

            // Only DataLen coils are decoded even though the last data byte may hold padding bits;
            // for 10 coils the reply has two data bytes, and bits 2 to 7 of the second are
            // ignored.
            return ModbusResponse<bool>.Success(
                data: ParseCoils(response, request.DataLen),
                requestPdu: mbap.Concat(pdu).ToArray(),
                responsePdu: response,
                rawResponsePdu: string.Empty
                );
        }
        catch (Exception ex)
        {
            // 返回错误响应
            return ModbusResponse<bool>.CommunicationError(
                error: ex,
                rawResponsePdu: string.Empty
                );
        }
    }

    /// <summary>
    /// 写入单个线圈（功能码 05）或多个线圈（功能码 15）
    /// </summary>
    public async Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request)
    {
        // Argument errors thrown in here are turned into CommunicationError by the catch below, so
        // callers see them as a failed result, not an exception.
        try
        {
            // 检查连接状态
            if (!_socket?.IsOpen ?? false)
                throw new InvalidOperationException("TCP 连接未建立");

            // 参数校验
            if (request == null)
                throw new ArgumentNullException(nameof(request), "请求参数不能为空");

            // Values are required even for a single write, because FC05 takes its ON/OFF state
            // from DataValues[0].
            if (request.DataValues == null || request.DataValues.Length == 0)
                throw new ArgumentException("写入数据不能为空", nameof(request.DataValues));

            // Both branches build a unit-id-prefixed PDU and then split it through WrapWithMbap,
            // so mbap and pdu end up in the shape SendRequest expects.
            byte[] mbap, pdu;

            // The choice between FC05 and FC15 is made by DataLen, not by the array length; the
            // FC15 branch sends every element of DataValues, so its quantity comes from
            // DataValues.Length.
            if (request.DataLen == 1)
            {
                // 写入单个线圈，使用功能码 05
                var coilValue = request.DataValues[0] ? (ushort)0xFF00 : (ushort)0x0000;
                pdu = BuildWriteSingleCoilPdu(request.DeviceAdd, request.StartAdd, coilValue);
                (mbap, pdu) = WrapWithMbap(pdu);
            }
            else
            {
                // 写入多个线圈，使用功能码 15
                pdu = BuildWriteMultipleCoilsPdu(request.DeviceAdd, request.StartAdd, request.DataValues);
                (mbap, pdu) = WrapWithMbap(pdu);
            }

            // 发送请求并接收响应
            byte[] response = await SendRequest(mbap, pdu);

            // 检查异常响应
            if (response.Length >= 3 && (response[1] & 0x80) != 0)
            {
                // Protocol errors are found by the high bit of the function code byte, the same
                // test the read methods use.
                return ModbusResponse<bool>.ProtocolError(
                    (ModbusResponseStatus)response[2],
                    mbap.Concat(pdu).ToArray(),
                    response,
                    string.Empty
                );
            }

            // 检查响应长度
            if (response.Length < 2)
                throw new InvalidOperationException("响应数据长度不足");

            // 检查响应设备地址
            if (response[0] != request.DeviceAdd)
                throw new InvalidOperationException($"响应设备地址错误: {response[0]}");

            // The success result echoes the values that were sent; nothing in the reply beyond its
            // unit id is decoded.
            return ModbusResponse<bool>.Success(
                request.DataValues,
                requestPdu: mbap.Concat(pdu).ToArray(),
                responsePdu: response,
                rawResponsePdu: string.Empty);
        }
        catch (Exception ex)
        {
            // 返回错误响应
            return ModbusResponse<bool>.CommunicationError(
                error: ex,
                rawResponsePdu: string.Empty);
        }
    }

    /// <summary>
    /// 读取保持寄存器（功能码 03）
    /// </summary>
    public async Task<ModbusResponse<TData>> ReadHoldingRegisters<TData>(ModbusRequest<TData> request) where TData : unmanaged
    {
        // Holding and input register reads share this flow and differ only in function code, 0x03
        // here and 0x04 in ReadInputRegisters.
        try
        {
            // 检查连接状态
            if (!_socket?.IsOpen ?? false)
                throw new InvalidOperationException("TCP 连接未建立");

            // 参数校验
            if (request == null)
                throw new ArgumentNullException(nameof(request), "请求参数不能为空");

            if (request.DataLen == 0)
                throw new ArgumentException("读取数据长度不能为0", nameof(request.DataLen));

            // DataLen counts values, not registers, so it is scaled by the registers per type:
            // reading 3 floats asks for 6 registers. An unsupported TData makes GetRegisterCount
            // throw here, before any I/O.
            var totalRegisters = (ushort)(request.DataLen * GetRegisterCount<TData>());

            // 构建保持寄存器读取请求（0x03 功能码）
            var (mbap, pdu) = BuildReadPdu(request.DeviceAdd, 0x03, request.StartAdd, totalRegisters);

            // 发送请求并接收响应
            var response = await SendRequest(mbap, pdu);

            // 检查异常响应
            if (response.Length >= 3 && (response[1] & 0x80) != 0)
            {
                // An exception frame is returned as a protocol error without parsing any register
                // data.
                return ModbusResponse<TData>.ProtocolError(
                    (ModbusResponseStatus)response[2],
                    mbap.Concat(pdu).ToArray(),
                    response,
                    string.Empty
                );
            }

            // 检查响应长度
            if (response.Length < 2)
                throw new InvalidOperationException("响应数据长度不足");

            // 检查响应数据
            if (response[0] != request.DeviceAdd || response[1] != 0x03)
                throw new InvalidOperationException($"响应数据错误: 设备地址={response[0]}, 功能码={response[1]}");

            // 解析寄存器数据
            var result = ParseRegisterData<TData>(response, 3, totalRegisters);

            // 返回成功响应
            return ModbusResponse<TData>.Success(
                data: result,
                requestPdu: mbap.Concat(pdu).ToArray(),
                responsePdu: response,
                rawResponsePdu: string.Empty
            );
        }
        catch (Exception ex)
        {
            // 返回错误响应
            return ModbusResponse<TData>.CommunicationError(
                error: ex,
                rawResponsePdu: string.Empty
            );
        }
    }

    /// <summary>
    /// 读取输入寄存器（功能码 04）
    /// </summary>
    public async Task<ModbusResponse<TData>> ReadInputRegisters<TData>(ModbusRequest<TData> request) where TData : unmanaged
    {
        try
        {
            // 检查连接状态
            if (!_socket?.IsOpen ?? false)
                throw new InvalidOperationException("TCP 连接未建立");

            // 参数校验
            if (request == null)
                throw new ArgumentNullException(nameof(request), "请求参数不能为空");

            if (request.DataLen == 0)
                throw new ArgumentException("读取数据长度不能为0", nameof(request.DataLen));

            // Same scaling as the holding-register read: 2 ints become 4 registers requested with
            // function code 0x04.
            var totalRegisters = (ushort)(request.DataLen * GetRegisterCount<TData>());

            // 构建输入寄存器读取请求（0x04 功能码）
            var (mbap, pdu) = BuildReadPdu(request.DeviceAdd, 0x04, request.StartAdd, totalRegisters);

            // 发送请求并接收响应
            var response = await SendRequest(mbap, pdu);

            // 检查异常响应
            if (response.Length >= 3 && (response[1] & 0x80) != 0)
            {
                return ModbusResponse<TData>.ProtocolError(
                    (ModbusResponseStatus)response[2],
                    mbap.Concat(pdu).ToArray(),
                    response,
                    string.Empty
                );
            }

            // 检查响应长度
            if (response.Length < 2)
                throw new InvalidOperationException("响应数据长度不足");

            // 检查响应数据
            if (response[0] != request.DeviceAdd || response[1] != 0x04)
                throw new InvalidOperationException($"响应数据错误: 设备地址={response[0]}, 功能码={response[1]}");

            // 解析寄存器数据
            var result = ParseRegisterData<TData>(response, 3, totalRegisters);

            // 返回成功响应
            return ModbusResponse<TData>.Success(
                data: result,
                requestPdu: mbap.Concat(pdu).ToArray(),
                responsePdu: response,
                rawResponsePdu: string.Empty
            );
        }
        catch (Exception ex)
        {
            // 返回错误响应
            return ModbusResponse<TData>.CommunicationError(
                error: ex,
                rawResponsePdu: string.Empty
            );
        }
    }

    /// <summary>
    /// 写入单个保持寄存器（功能码 06）或多个保持寄存器（功能码 16）
    /// </summary>
    public async Task<ModbusResponse<TData>> WriteHoldingRegisters<TData>(ModbusRequest<TData> request) where TData : unmanaged
    {
        try
        {
            // 检查连接状态
            if (!_socket?.IsOpen ?? false)
                throw new InvalidOperationException("TCP 连接未建立");

            // 参数校验
            if (request == null)
                throw new ArgumentNullException(nameof(request), "请求参数不能为空");

            // An empty array is rejected because both branches below need at least one value to
            // encode.
            if (request.DataValues == null || request.DataValues.Length == 0)
                throw new ArgumentException("写入数据不能为空", nameof(request.DataValues));

            // PDU
            byte[] pdu;
            // Throws NotSupportedException for types outside ushort, short, byte, uint, int, float
            // and double, which the catch turns into a CommunicationError.
            var registerCount = GetRegisterCount<TData>();

            // FC06 is used only when one value fits one register; a single int or float still goes
            // through FC16 because it needs two registers.
            if (request.DataLen == 1 && registerCount == 1)
            {
                // 写入单个保持寄存器，使用功能码 06
                var value = ConvertToRegisters(request.DataValues[0]);
                // Only value[0] is sent, since the one-register types convert to exactly one
                // register.
                pdu = BuildWriteSingleRegisterPdu(request.DeviceAdd, request.StartAdd, value[0]);
            }
            else
            {
                // 写入多个保持寄存器，使用功能码 16
                var allRegisters = new List<ushort>();
                // All values are flattened in order, each expanded high word first, so 2 floats
                // become 4 consecutive registers starting at StartAdd.
                foreach (var val in request.DataValues)
                {
                    allRegisters.AddRange(ConvertToRegisters(val));
                }
                pdu = BuildWriteMultipleRegistersPdu(request.DeviceAdd, request.StartAdd, allRegisters.ToArray());
            }
            // Both branches share one wrap, so the transaction id is taken only once the PDU is
            // final; pduBuilded no longer holds the unit id.
            var (mbap, pduBuilded) = WrapWithMbap(pdu);

            // 发送请求并接收响应
            var response = await SendRequest(mbap, pduBuilded);

            // 检查异常响应
            if (response.Length >= 3 && (response[1] & 0x80) != 0)
            {
                return ModbusResponse<TData>.ProtocolError(
                    (ModbusResponseStatus)response[2],
                    mbap.Concat(pduBuilded).ToArray(),
                    response,
                    string.Empty
                );
            }

            // 检查响应长度
            if (response.Length < 2)
                throw new InvalidOperationException("响应数据长度不足");

            // 检查响应设备地址
            if (response[0] != request.DeviceAdd)
                throw new InvalidOperationException($"响应设备地址错误: {response[0]}");

            // 返回成功响应
            return ModbusResponse<TData>.Success(
                data: null, // 写入操作不返回数据
                requestPdu: mbap.Concat(pduBuilded).ToArray(),
                responsePdu: response,
                rawResponsePdu: string.Empty
            );
        }
        catch (Exception ex)
        {
            // 返回错误响应
            return ModbusResponse<TData>.CommunicationError(
                error: ex,
                rawResponsePdu: string.Empty
            );
        }
    }
    /// <summary>
    /// Builds the 6-byte read request (unit id, function code, big-endian start address and
    /// quantity) and wraps it. For unit 1, code 0x03, start 0x0010 and quantity 2 the bytes are 01
    /// 03 00 10 00 02, giving an MBAP length of 6 and a returned PDU of 03 00 10 00 02.
    /// </summary>
    private (byte[], byte[] ) BuildReadPdu(byte deviceAddress, byte functionCode, ushort startAddress, ushort quantity)
    {
        // The array starts at 5 bytes, and AppendByte adds the quantity's low byte to make 6.
        var pdu = new byte[5];
        pdu[0] = deviceAddress;
        pdu[1] = functionCode;
        pdu[2] = (byte)(startAddress >> 8);
        pdu[3] = (byte)(startAddress & 0xFF);
        pdu[4] = (byte)(quantity >> 8);
        return WrapWithMbap(AppendByte(pdu, (byte)(quantity & 0xFF)));
        // Copies into a new array one byte longer; the source array is left unchanged.
        static byte[] AppendByte(byte[] src, byte b)
        {
            var dst = new byte[src.Length + 1];
            Array.Copy(src, dst, src.Length);
            dst[src.Length] = b;
            return dst;
        }
    }

    /// <summary>
    /// 构建写入单个线圈的 PDU（功能码 05）
    /// </summary>
    private byte[] BuildWriteSingleCoilPdu(byte deviceAddress, ushort coilAddress, ushort value)
    {
        // Modbus PDU 格式: 设备地址(1) + 功能码(1) + 数据(N)
        // 写入单个线圈: 地址(2字节) + 值(2字节)
        var pdu = new byte[6];

        // 设备地址
        pdu[0] = deviceAddress;

        // 功能码：05 表示写入单个线圈
        pdu[1] = 0x05;

        // 线圈地址（2字节，高位在前）
        pdu[2] = (byte)(coilAddress >> 8);
        pdu[3] = (byte)(coilAddress & 0xFF);

        // 线圈值（2字节：0xFF00=ON, 0x0000=OFF）
        pdu[4] = (byte)(value >> 8);
        pdu[5] = (byte)(value & 0xFF);

        // Returns the unit-id-prefixed form, which must pass through WrapWithMbap before it is
        // sent.
        return pdu;
    }

    /// <summary>
    /// 构建写入多个线圈的 PDU（功能码 15）
    /// </summary>
    private byte[] BuildWriteMultipleCoilsPdu(byte deviceAddress, ushort startAddress, bool[] values)
    {
        // Modbus PDU 格式: 设备地址(1) + 功能码(1) + 数据(N)
        // 写入多个线圈: 起始地址(2字节) + 数量(2字节) + 字节数(1字节) + 数据(N字节)
        var byteCount = (values.Length + 7) / 8; // 按字节存储线圈
        // Seven header bytes (unit id, function code, address, quantity, byte count) come before
        // the packed data; 10 coils need (10 + 7) / 8 = 2 data bytes, giving a 9-byte array.
        var pdu = new byte[7 + byteCount];

        // 设备地址
        pdu[0] = deviceAddress;

        // 功能码：15 表示写入多个线圈
        pdu[1] = 0x0F;

        // 起始地址（2字节，高位在前）
        pdu[2] = (byte)(startAddress >> 8);
        pdu[3] = (byte)(startAddress & 0xFF);

        // 线圈数量（2字节，高位在前）
        pdu[4] = (byte)(values.Length >> 8);
        // The quantity is taken from values.Length, so the count sent always matches the bits
        // packed below.
        pdu[5] = (byte)(values.Length & 0xFF);

        // 字节计数
        pdu[6] = (byte)byteCount;

        // 线圈数据（按位打包）
        for (int i = 0; i < values.Length; i++)
        {
            // Only true values set bits; a new byte array starts at zero, so false coils and
            // padding bits stay clear.
            if (values[i])
            {
                int byteIndex = i / 8;
                int bitIndex = i % 8;
                // Bits are packed LSB first, the same layout ParseCoils reads: value 9 sets bit 1
                // of data byte 1, which is pdu[8].
                pdu[7 + byteIndex] |= (byte)(1 << bitIndex);
            }
        }

        return pdu;
    }

    /// <summary>
    /// 构建写入单个保持寄存器的 PDU（功能码 06）
    /// </summary>
    private byte[] BuildWriteSingleRegisterPdu(byte deviceAddress, ushort registerAddress, ushort value)
    {
        // Modbus PDU 格式: 设备地址(1) + 功能码(1) + 数据(N)
        // 写入单个保持寄存器: 地址(2字节) + 值(2字节)
        var pdu = new byte[6];

        // 设备地址
        pdu[0] = deviceAddress;

        // 功能码：06 表示写入单个保持寄存器
        pdu[1] = 0x06;

        // 寄存器地址（2字节，高位在前）
        pdu[2] = (byte)(registerAddress >> 8);
        pdu[3] = (byte)(registerAddress & 0xFF);

        // 寄存器值（2字节，高位在前）
        pdu[4] = (byte)(value >> 8);
        pdu[5] = (byte)(value & 0xFF);

        return pdu;
    }

    /// <summary>
    /// 构建写入多个保持寄存器的 PDU（功能码 16）
    /// </summary>
    private byte[] BuildWriteMultipleRegistersPdu(byte deviceAddress, ushort startAddress, ushort[] values)
    {
        // Modbus PDU 格式: 设备地址(1) + 功能码(1) + 数据(N)
        // 写入多个保持寄存器: 起始地址(2字节) + 数量(2字节) + 字节数(1字节) + 数据(N字节)
        var byteCount = values.Length * 2;
        // Each register takes two bytes, so 3 registers give a byteCount of 6 and a 13-byte array.
        var pdu = new byte[7 + byteCount];

        // 设备地址
        pdu[0] = deviceAddress;

        // 功能码：16 表示写入多个保持寄存器
        pdu[1] = 0x10;

        // 起始地址（2字节，高位在前）
        pdu[2] = (byte)(startAddress >> 8);
        pdu[3] = (byte)(startAddress & 0xFF);

        // 寄存器数量（2字节，高位在前）
        pdu[4] = (byte)(values.Length >> 8);
        // The quantity is the register count, not the caller's value count; for 2 doubles it is 8.
        pdu[5] = (byte)(values.Length & 0xFF);

        // 字节计数
        pdu[6] = (byte)byteCount;

        // 寄存器数据
        for (int i = 0; i < values.Length; i++)
        {
            // 高字节在前
            pdu[7 + i * 2] = (byte)(values[i] >> 8);
            // Each register is written big-endian, so 0x1234 goes out as 12 34.
            pdu[8 + i * 2] = (byte)(values[i] & 0xFF);
        }

        return pdu;
    }

    // Helper: 生成事务 ID 并构建 MBAP 头
    private (byte[] mbap, byte[] pdu) WrapWithMbap(byte[] pdu)
    {
        ushort tid;
        lock (_lockObject)
        {
            // The increment happens under _lockObject, so two concurrent callers never get the
            // same id; the first id issued is 0.
            tid = _transactionId++;
        }

        // Bytes 2 and 3, the protocol identifier, stay zero; bytes 4 to 6 are filled below.
        var mbap = new byte[] { (byte)(tid >> 8), (byte)(tid & 0xFF), 0x00, 0x00, 0x00, 0x00, 0x00 };
        // The pdu begins with the device address, which goes into mbap[6] and is left out of the
        // pdu returned. The length field counts unit id, function code and data, so a 6-byte read
        // pdu gives a length of 6 and a 12-byte frame on the wire.
        var lenField = (ushort)pdu.Length; // 单元ID + 功能码 + 数据
        mbap[4] = (byte)(lenField >> 8);
        mbap[5] = (byte)(lenField & 0xFF);
        mbap[6] = pdu[0]; // 单元 / 设备ID
        // The range slice copies the PDU without its first byte, so the caller gets the function
        // code and data only.
        return (mbap, pdu[1..]);
    }

    /// <summary>
    /// Joins header and PDU into the single buffer written to the socket; neither input is changed.
    /// </summary>
    private static byte[] CombineMbapPdu(byte[] mbap, byte[] pdu)
    {
        var combined = new byte[mbap.Length + pdu.Length];
        System.Array.Copy(mbap, 0, combined, 0, mbap.Length);
        System.Array.Copy(pdu, 0, combined, mbap.Length, pdu.Length);
        return combined;
    }

    /// <summary>
    /// 发送请求并接收响应
    /// </summary>
    private async Task<byte[]> SendRequest(byte[] mbap, byte[] pdu)
    {
        // _requestLock is held from the write until the reply is read, so concurrent calls take
        // turns on the connection and each reads its own reply.
        await _requestLock.WaitAsync().ConfigureAwait(false);
        // Task.Run moves the write and both reads onto the thread pool, and the task's result is
        // the reply that the caller awaits below.
        var exchange = Task.Run(async () =>
        {
            // The same lock guards the transaction counter, so id assignment and frame writes are
            // serialized against each other.
            lock (_lockObject)
            {
                // The connection state is checked again at send time, since it may have closed
                // while this call waited for _requestLock.
                if (!_socket?.IsOpen ?? false)
                    throw new InvalidOperationException("TCP 连接未建立");
                var requestData = CombineMbapPdu(mbap, pdu);
                _socket.Write(requestData, 0, requestData.Length);
            }

            // 1. 读取 7 字节 MBAP 头（事务ID(2)+协议ID(2)+长度(2)+单元ID(1)）
            var mbapResp = new byte[7];
            // ReadExactAsync returns fewer than 7 only when a socket read returns 0 or less, so a
            // short count means the stream ended inside the header.
            int r1 = await ReadExactAsync(mbapResp, 0, 7).ConfigureAwait(false);
            if (r1 < 7) throw new InvalidOperationException("响应 MBAP 头不完整");

            // Both ids are read big-endian. Ids are handed out before _requestLock is taken, so
            // requests may go out in a different id order, but each call matches only against its
            // own header, and a reply with any other id fails this call.
            var tidResp = (ushort)((mbapResp[0] << 8) | mbapResp[1]);
            var tidReq = (ushort)((mbap[0] << 8) | mbap[1]);
            if (tidResp != tidReq)
                throw new InvalidOperationException($"事务标识不匹配: 请求={tidReq}, 响应={tidResp}");

            // 解析长度字段：length 表示后续 (UnitId + PDU) 的总字节数
            int length = (mbapResp[4] << 8) | mbapResp[5];
            // A length of 0 leaves no room for the unit id; a length of 1 passes and yields an
            // empty PDU, which the callers then reject with their length < 2 check.
            if (length < 1) throw new InvalidOperationException("响应长度字段非法");

            int pduLen = length - 1; // 减去 UnitId 之后是 PDU 长度

            // 2. 读取完整 PDU
            var pduResp = new byte[pduLen];
            // A single read may return fewer bytes, so ReadExactAsync keeps reading until pduLen
            // bytes arrive or the stream ends.
            int r2 = await ReadExactAsync(pduResp, 0, pduLen).ConfigureAwait(false);
            if (r2 < pduLen) throw new InvalidOperationException("响应 PDU 不完整");

            // 3. 组装: 单元ID(1 byte来自MBAP) + PDU(pduLen)
            var full = new byte[1 + pduLen];
            // The unit id from the reply header is put back in front, so callers index the reply
            // like the request: [0] unit id, [1] function code, [2] byte count or exception code.
            full[0] = mbapResp[6];
            Array.Copy(pduResp, 0, full, 1, pduLen);
            return full; // 返回包含单元ID的 PDU，供上层解析
        });
        // The lock is released in a continuation that runs whether the exchange completes or
        // faults, so a failed exchange does not block later calls. Awaiting exchange then rethrows
        // its exception into the public method's catch.
        _ = exchange.ContinueWith(_ => _requestLock.Release(), TaskScheduler.Default);
        return await exchange;
    }

    // 精确读取辅助
    private async Task<int> ReadExactAsync(byte[] buffer, int offset, int count)
    {
        // Reads until count bytes are in or a read returns 0 or less, and returns how many arrived
        // so the caller can tell a short read from a full one.
        int total = 0;
        while (total < count)
        {
            // Each call asks only for the bytes still missing and writes them after those already
            // received.
            int got = await _socket.ReadAsync(buffer, offset + total, count - total, CancellationToken.None).ConfigureAwait(false);
            if (got <= 0) break;
            total += got;
        }
        return total;
    }

    /// <summary>
    /// 解析寄存器数据
    /// </summary>
    private TData[] ParseRegisterData<TData>(byte[] response, int startIndex, int count) where TData : unmanaged
    {
        // result holds count / registerCount values; 6 registers read as float give 3 values.
        var registerCount = GetRegisterCount<TData>();
        // count is a register count, so the result holds count / registerCount values. For
        // example, 6 registers read as float give 3 values.
        var result = new TData[count / registerCount];
        // 根据数据类型解析寄存器值
        if (typeof(TData) == typeof(ushort))
        {
            // ushort 类型，直接读取16位整数
            for (int i = 0; i < count; i++)
            {
                // For one-register types count equals result.Length, so looping over count fills
                // every slot; value i sits at bytes startIndex + 2i and startIndex + 2i + 1, high
                // byte first.
                var value = (ushort)((response[startIndex + i * 2] << 8) | response[startIndex + i * 2 + 1]);
                result[i] = (TData)(object)value;
            }
        }
        else if (typeof(TData) == typeof(short))
        {
            // short 类型，读取16位有符号整数
            for (int i = 0; i < count; i++)
            {
                // The cast to short keeps the 16-bit pattern, so 0xFFFF reads as -1.
                var value = (short)((response[startIndex + i * 2] << 8) | response[startIndex + i * 2 + 1]);
                result[i] = (TData)(object)value;
            }
        }
        else if (typeof(TData) == typeof(uint))
        {
            // uint 类型，读取32位无符号整数（跨两个寄存器）
            for (int i = 0; i < result.Length; i++)
            {
                var dataIndex = i * registerCount;
                // 高寄存器在前
                var high = (ushort)((response[startIndex + dataIndex * 2] << 8) | response[startIndex + dataIndex * 2 + 1]);
                // 低寄存器在后
                var low = (ushort)((response[startIndex + (dataIndex + 1) * 2] << 8) | response[startIndex + (dataIndex + 1) * 2 + 1]);
                // Registers 0x0001 then 0x0002 combine to 0x00010002, which is 65538.
                var value = ((uint)high << 16) | low;
                result[i] = (TData)(object)value;
            }
        }
        else if (typeof(TData) == typeof(int))
        {
            // int 类型，读取32位有符号整数（跨两个寄存器）
            for (int i = 0; i < result.Length; i++)
            {
                var dataIndex = i * registerCount;
                // 高寄存器在前
                var high = (ushort)((response[startIndex + dataIndex * 2] << 8) | response[startIndex + dataIndex * 2 + 1]);
                // 低寄存器在后
                var low = (ushort)((response[startIndex + (dataIndex + 1) * 2] << 8) | response[startIndex + (dataIndex + 1) * 2 + 1]);
                // high is promoted to int before shifting, so a high word of 0xFFFF with a low
                // word of 0xFFFE gives 0xFFFFFFFE, which reads as -2.
                var value = (high << 16) | low;
                result[i] = (TData)(object)value;
            }
        }
        else if (typeof(TData) == typeof(float))
        {
            // float 类型，读取32位浮点数（跨两个寄存器）
            for (int i = 0; i < result.Length; i++)
            {
                var dataIndex = i * registerCount;
                // 按小端序读取4个字节
                var bytes = new byte[4];
                // The first register's high byte goes into bytes[3]. On a little-endian host
                // BitConverter reads bytes[3] as the most significant byte, so the wire order of
                // high word and high byte first is kept: 42 80 00 00 decodes to 64.0.
                bytes[3] = response[startIndex + dataIndex * 2];
                bytes[2] = response[startIndex + dataIndex * 2 + 1];
                bytes[1] = response[startIndex + (dataIndex + 1) * 2];
                bytes[0] = response[startIndex + (dataIndex + 1) * 2 + 1];
                var value = BitConverter.ToSingle(bytes, 0);
                result[i] = (TData)(object)value;
            }
        }
        else if (typeof(TData) == typeof(double))
        {
            // double 类型，读取64位浮点数（跨四个寄存器）
            for (int i = 0; i < result.Length; i++)
            {
                int dataIndex = i * registerCount; // double 占用4个寄存器
                // 按小端序读取8个字节
                var bytes = new byte[8];
                // The same reversal over eight bytes puts the top 16 bits of the double in the
                // first register on the wire: 40 59 00 00 00 00 00 00 decodes to 100.0.
                bytes[7] = response[startIndex + dataIndex * 2];
                bytes[6] = response[startIndex + dataIndex * 2 + 1];
                bytes[5] = response[startIndex + (dataIndex + 1) * 2];
                bytes[4] = response[startIndex + (dataIndex + 1) * 2 + 1];
                bytes[3] = response[startIndex + (dataIndex + 2) * 2];
                bytes[2] = response[startIndex + (dataIndex + 2) * 2 + 1];
                bytes[1] = response[startIndex + (dataIndex + 3) * 2];
                bytes[0] = response[startIndex + (dataIndex + 3) * 2 + 1];
                var value = BitConverter.ToDouble(bytes, 0);
                result[i] = (TData)(object)value;
            }
        }
        else if (typeof(TData) == typeof(byte))
        {
            // byte 类型，取每个寄存器的低字节（写入时高字节补零）
            for (int i = 0; i < count; i++)
            {
                // Only the low byte of each register is kept and the high byte is dropped, so a
                // register holding 0x0142 reads as 0x42.
                result[i] = (TData)(object)response[startIndex + i * 2 + 1];
            }
        }
        else
        {
            throw new NotSupportedException("不支持的数据类型: " + typeof(TData).Name);
        }

        return result;
    }

    /// <summary>
    /// 获取数据类型对应的寄存器数量
    /// </summary>
    private ushort GetRegisterCount<TData>() where TData : unmanaged
    {
        Type type = typeof(TData);
        // These counts set the request quantity and the stride used by ParseRegisterData. They
        // must match the number of registers ConvertToRegisters produces for each type.
        if (type == typeof(ushort) || type == typeof(short) || type == typeof(byte))
        {
            return 1;
        }
        else if (type == typeof(uint) || type == typeof(int) || type == typeof(float))
        {
            return 2;
        }
        else if (type == typeof(double))
        {
            return 4;
        }
        throw new NotSupportedException("不支持的数据类型: " + type.Name);
    }

    /// <summary>
    /// 将值转换为寄存器数组
    /// </summary>
    private ushort[] ConvertToRegisters<TData>(TData value) where TData : unmanaged
    {
        if (typeof(TData) == typeof(ushort))
        {
            return new ushort[] { (ushort)(object)value };
        }
        else if (typeof(TData) == typeof(short))
        {
            // The cast through short keeps the bit pattern, so -1 is sent as 0xFFFF.
            return new ushort[] { (ushort)(short)(object)value };
        }
        else if (typeof(TData) == typeof(byte))
        {
            // A byte is widened into the low half of one register, so 0x42 becomes 0x0042.
            return new ushort[] { (byte)(object)value };
        }
        else if (typeof(TData) == typeof(uint))
        {
            var val = (uint)(object)value;
            // High word first: 0x00010002 becomes the registers 0x0001 and 0x0002, the order
            // ParseRegisterData reads back.
            return new ushort[] { (ushort)(val >> 16), (ushort)(val & 0xFFFF) };
        }
        else if (typeof(TData) == typeof(int))
        {
            var val = (int)(object)value;
            // The arithmetic shift keeps the sign in the high word, and the cast to ushort keeps
            // only the low 16 bits, so -2 becomes 0xFFFF, 0xFFFE.
            return new ushort[] { (ushort)(val >> 16), (ushort)(val & 0xFFFF) };
        }
        else if (typeof(TData) == typeof(float))
        {
            var val = (float)(object)value;
            // On a little-endian host GetBytes puts the least significant byte in bytes[0], so
            // bytes[3] and bytes[2] form the high word: 64.0f becomes 0x4280, 0x0000.
            var bytes = BitConverter.GetBytes(val);
            return new ushort[]
            {
                (ushort)((bytes[3] << 8) | bytes[2]),
                (ushort)((bytes[1] << 8) | bytes[0])
            };
        }
        else if (typeof(TData) == typeof(double))
        {
            // Same ordering over four registers, most significant first, so 100.0 becomes 0x4059,
            // 0x0000, 0x0000, 0x0000.
            var val = (double)(object)value;
            var bytes = BitConverter.GetBytes(val);
            return new ushort[]
            {
                (ushort)((bytes[7] << 8) | bytes[6]),
                (ushort)((bytes[5] << 8) | bytes[4]),
                (ushort)((bytes[3] << 8) | bytes[2]),
                (ushort)((bytes[1] << 8) | bytes[0])
            };
        }

        // Reached only for types outside the seven handled above. WriteHoldingRegisters calls
        // GetRegisterCount first, and it throws for those same types before this point.
        throw new NotSupportedException("不支持的数据类型转换: " + typeof(TData).Name);
    }
}
