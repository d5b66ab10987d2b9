// Stand-in for a Modbus TCP device: jsmodbus serves coils, holding and input registers on 127.0.0.1.
// node device.js PORT [INPUT_REGISTER ...]
const net = require('net')
const modbus = require('jsmodbus')

const [port, ...inputs] = process.argv.slice(2).map(Number)
const input = Buffer.alloc(1024)
inputs.forEach((value, i) => input.writeUInt16BE(value, i * 2))

const netServer = new net.Server()
new modbus.server.TCP(netServer, { input })
netServer.listen(port, '127.0.0.1')
