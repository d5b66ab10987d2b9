/*
 * Exercises ModbusTcpMaster end to end over real loopback TCP. Each test checks both the exact
 * bytes the master sends and how the master decodes a canned reply. Exchange sets up a one-shot
 * device, runs one master call through a TcpSocket, and returns the frame the device received
 * together with the response. The concurrency test uses its own looping device instead. Frames are
 * written as spaced hex: a 6-byte header holding the transaction id, protocol id and length, then
 * the unit id, function code and data.
 */
using System.Net;
using System.Net.Sockets;
using ModbusLink.Core;
using ModbusLink.Socket;

namespace ModbusLink.Tests;

public class ModbusTcpMasterTests
{
    private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    // A device on loopback: it takes one request frame, answers with the reply bytes and closes.
    private static async Task<(byte[] Request, ModbusResponse<T> Response)> Exchange<T>(string reply, Func<ModbusTcpMaster, Task<ModbusResponse<T>>> call)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
        // connecting.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var device = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var header = new byte[6];
            // A master that sends nothing closes the connection once its socket is disposed, so
            // the device returns an empty frame instead of failing; the failure tests check for
            // that empty frame.
            if (await stream.ReadAtLeastAsync(header, 6, throwOnEndOfStream: false) < 6) return [];
            // header[5] is the low byte of the length field, which counts the unit id and
            // everything after it, so a 12-byte request has 6 here.
            var request = new byte[6 + header[5]];
            header.CopyTo(request, 0);
            await stream.ReadExactlyAsync(request.AsMemory(6));
            await stream.WriteAsync(Hex(reply));
            return request;
        });
        ModbusResponse<T> response;
        // The socket is disposed before the device is awaited, so a device still waiting for a
        // request sees the connection close.
        using (var socket = new TcpSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            response = await call(new ModbusTcpMaster(socket));
        var sent = await device;
        listener.Stop();
        return (sent, response);
    }

    /// <summary>
    /// Packed low bit first, these ten values give the bytes CD 01. CD is 11001101, read from bit 0
    /// upward as 1,0,1,1,0,0,1,1, and 01 supplies the last two values as 1,0.
    /// </summary>
    private static readonly bool[] Coils = [true, false, true, true, false, false, true, true, true, false];

    [Fact]
    public async Task ReadCoilsSendsFc01AndUnpacksLowBitFirst()
    {
        var (request, response) = await Exchange("0000 0000 0005 01 01 02 CD01",
            m => m.ReadCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0x13, DataLen = 10 }));

        // Length 6 covers unit 1, function 01, start 0x0013 and quantity 0x000A, which is ten
        // coils.
        Assert.Equal(Hex("0000 0000 0006 01 01 0013 000A"), request);
        Assert.Equal(ModbusResponseStatus.Success, response.Status);
        Assert.Equal(Coils, response.Data);
    }

    [Fact]
    public async Task WriteCoilsUsesFc05ForOneAndFc15PackedLowBitFirstForSeveral()
    {
        // One true coil goes out as FF00 under function 05, and the device echoes the request
        // back.
        var (single, one) = await Exchange("0000 0000 0006 01 05 00AC FF00",
            m => m.WriteCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0xAC, DataLen = 1, DataValues = [true] }));
        Assert.Equal(Hex("0000 0000 0006 01 05 00AC FF00"), single);
        Assert.Equal(ModbusResponseStatus.Success, one.Status);

        var (multiple, several) = await Exchange("0000 0000 0006 01 0F 0013 000A",
            m => m.WriteCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0x13, DataLen = 10, DataValues = Coils }));
        // Length 9 is unit, function, start (2 bytes), quantity (2 bytes), byte count 2, and the
        // two packed bytes.
        Assert.Equal(Hex("0000 0000 0009 01 0F 0013 000A 02 CD01"), multiple);
        Assert.Equal(ModbusResponseStatus.Success, several.Status);
        // The reply carries no coil values, so the Data checked here is the written values handed
        // back.
        Assert.Equal(Coils, several.Data);
    }

    [Fact]
    public async Task ReadHoldingRegistersSendsFc03()
    {
        var (request, response) = await Exchange("0000 0000 0007 01 03 04 000A 0102",
            m => m.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 10, DataLen = 2 }));

        Assert.Equal(Hex("0000 0000 0006 01 03 000A 0002"), request);
        Assert.Equal(ModbusResponseStatus.Success, response.Status);
        // Registers are big-endian: 000A is 10 and 0102 is 258.
        Assert.Equal(new ushort[] { 10, 258 }, response.Data);
    }

    [Fact]
    public async Task ReadInputRegistersSendsFc04()
    {
        var (request, response) = await Exchange("0000 0000 0005 01 04 02 1234",
            m => m.ReadInputRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataLen = 1 }));

        Assert.Equal(Hex("0000 0000 0006 01 04 0000 0001"), request);
        Assert.Equal(ModbusResponseStatus.Success, response.Status);
        Assert.Equal(new ushort[] { 0x1234 }, response.Data);
    }

    [Fact]
    public async Task WriteHoldingRegistersSendsFc16AndRecordsTheFrameSent()
    {
        var (request, response) = await Exchange("0000 0000 0006 01 10 0001 0002",
            m => m.WriteHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 1, DataLen = 2, DataValues = [10, 258] }));

        // Length 0x0B is 11: unit, function, start, quantity, byte count 4, and two registers.
        Assert.Equal(Hex("0000 0000 000B 01 10 0001 0002 04 000A 0102"), request);
        Assert.Equal(ModbusResponseStatus.Success, response.Status);
        // RequestPdu equals the whole frame the device received, header included.
        Assert.Equal(request, response.RequestPdu);
    }

    [Fact]
    public async Task RegistersDecodeHighWordFirstWithSign()
    {
        // Builds a function 03 reply whose length is 3 plus the data byte count, then asks for one
        // value of T. It returns the register quantity the master requested, which is the last
        // request byte, together with the single decoded value.
        async Task<(byte Quantity, T Value)> Read<T>(string data) where T : unmanaged
        {
            var count = Hex(data).Length;
            var (request, response) = await Exchange($"0000 0000 {3 + count:X4} 01 03 {count:X2} {data}",
                m => m.ReadHoldingRegisters(new ModbusRequest<T> { DeviceAdd = 1, StartAdd = 0, DataLen = 1 }));
            Assert.Equal(ModbusResponseStatus.Success, response.Status);
            return (request[^1], Assert.Single(response.Data));
        }

        Assert.Equal(((byte)1, (short)-2), await Read<short>("FFFE"));
        // Two registers joined high word first give 0xFFFFFFFE, which is -2 as an int; for uint,
        // 0001 0002 gives 0x00010002, which is 65538.
        Assert.Equal(((byte)2, -2), await Read<int>("FFFF FFFE"));
        Assert.Equal(((byte)2, 65538u), await Read<uint>("0001 0002"));
        Assert.Equal(((byte)2, 1.0f), await Read<float>("3F80 0000"));
        // A double takes four registers; 3F80 0000 and 3FF0 0000 0000 0000 are the IEEE 754 forms
        // of 1.0.
        Assert.Equal(((byte)4, 1.0), await Read<double>("3FF0 0000 0000 0000"));
        // A byte still takes a whole register, with its value in the low byte.
        Assert.Equal(((byte)1, (byte)0x2A), await Read<byte>("002A"));
    }

    [Fact]
    public async Task ConcurrentReadsOnOneMasterEachGetTheirOwnReply()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The device answers each FC03 request in turn with its start address as the register value.
        var device = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new byte[12];
            // Reads fixed 12-byte requests and stops when the master closes. Each reply reuses the
            // request's transaction id (bytes 0 and 1) and returns its start address (bytes 8 and
            // 9) as the register value.
            while (await stream.ReadAtLeastAsync(request, 12, throwOnEndOfStream: false) == 12)
                await stream.WriteAsync(new byte[] { request[0], request[1], 0, 0, 0, 5, 1, 3, 2, request[8], request[9] });
        });
        using (var socket = new TcpSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
        {
            var master = new ModbusTcpMaster(socket);
            // Twenty reads start together on one master, and each must end with its own start
            // address as data, so no reply is handed to the wrong caller.
            var responses = await Task.WhenAll(Enumerable.Range(0, 20).Select(i =>
                master.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = (ushort)i, DataLen = 1 })));
            Assert.All(responses, (response, i) => Assert.Equal(new ushort[] { (ushort)i }, response.Data));
        }
        // Awaited only after the socket is disposed, because the device loop ends when the
        // connection closes.
        await device;
        listener.Stop();
    }

    [Fact]
    public async Task WriteHoldingRegistersUsesFc06OnlyForOneSingleRegisterValue()
    {
        var (single, one) = await Exchange("0000 0000 0006 01 06 0001 000A",
            m => m.WriteHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 1, DataLen = 1, DataValues = [10] }));
        Assert.Equal(Hex("0000 0000 0006 01 06 0001 000A"), single);
        Assert.Equal(ModbusResponseStatus.Success, one.Status);

        var (real, written) = await Exchange("0000 0000 0006 01 10 0001 0002",
            m => m.WriteHoldingRegisters(new ModbusRequest<float> { DeviceAdd = 1, StartAdd = 1, DataLen = 1, DataValues = [1.0f] }));
        Assert.Equal(Hex("0000 0000 000B 01 10 0001 0002 04 3F80 0000"), real);
        Assert.Equal(ModbusResponseStatus.Success, written.Status);
    }

    [Fact]
    public async Task ExceptionReplyIsAProtocolErrorWithItsCode()
    {
        // Function 83 is 03 with the high bit set, which marks an exception reply; code 02 maps to
        // IllegalDataAddress.
        var (_, response) = await Exchange("0000 0000 0003 01 83 02",
            m => m.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0xFFFF, DataLen = 1 }));

        Assert.Equal(ModbusResponseStatus.IllegalDataAddress, response.Status);
        // ResponsePdu starts at the unit id, after the 6-byte header, whereas RequestPdu holds the
        // full frame.
        Assert.Equal(Hex("01 83 02"), response.ResponsePdu);
    }

    [Fact]
    public async Task OtherFailuresAreCommunicationErrorsWithoutThrowing()
    {
        // A zero DataLen fails with ArgumentException before any byte is sent, so the device gets
        // an empty frame.
        var (noLength, zeroLength) = await Exchange("",
            m => m.ReadCoils(new ModbusRequest<bool> { DeviceAdd = 1, DataLen = 0 }));
        Assert.Empty(noLength);
        Assert.Equal(ModbusResponseStatus.CommunicationError, zeroLength.Status);
        Assert.IsType<ArgumentException>(zeroLength.Error);

        // DataLen 1 with no values fails the same way and also sends nothing.
        var (noValues, emptyValues) = await Exchange("",
            m => m.WriteHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, DataLen = 1, DataValues = [] }));
        Assert.Empty(noValues);
        Assert.Equal(ModbusResponseStatus.CommunicationError, emptyValues.Status);
        Assert.IsType<ArgumentException>(emptyValues.Error);

        // The reply's transaction id 0001 does not match the request's transaction id, and this is
        // reported as InvalidOperationException.
        var (_, otherTransaction) = await Exchange("0001 0000 0005 01 03 02 000A",
            m => m.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, DataLen = 1 }));
        Assert.Equal(ModbusResponseStatus.CommunicationError, otherTransaction.Status);
        Assert.IsType<InvalidOperationException>(otherTransaction.Error);

        // The device closes without answering, which also becomes a CommunicationError instead of
        // an exception thrown from the call.
        var (_, closed) = await Exchange("",
            m => m.ReadInputRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, DataLen = 1 }));
        Assert.Equal(ModbusResponseStatus.CommunicationError, closed.Status);
        Assert.IsType<InvalidOperationException>(closed.Error);
    }
}
