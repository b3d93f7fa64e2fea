/*
 * Tests MotionDevice against an in-process simulator at station 3. The device maps named register
 * types onto Modbus addresses. xUnit builds a new instance for each test, so every test gets a
 * fresh device and simulator. The constructor joins them over TCP and Dispose releases both. Tests
 * seed the simulator's coils, registers and files directly, call the device, and then check the
 * returned bytes, bits or words, or read back what a write changed. Coil reads are checked both on
 * byte boundaries and off them.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Modbus;
using MotionController;
using MotionController.firmware;
using MotionController.parse;
using Xunit;

namespace Tests
{
    public class MotionDeviceTests : IDisposable
    {
        /// <summary>
        /// Connect copies this station into the network parameters, which is why OpenAndClose
        /// expects StationID 3.
        /// </summary>
        private readonly DeviceSim.Device sim = new DeviceSim.Device { Station = 3 };
        private readonly MotionDevice device = NewDevice();

        /// <summary>
        /// Every device here loads the sample Registers.xml, the same map RegisterMapTests reads.
        /// </summary>
        internal static MotionDevice NewDevice() => new MotionDevice(FunctionXMLParse.XmlHome + "Registers.xml", true);

        /// <summary>
        /// Joins device to sim over TCP as a program would: ModbusIns, CommuPortParam, OpenPort.
        /// </summary>
        internal static void Connect(MotionDevice device, DeviceSim.Device sim)
        {
            device.ModbusIns = new ModbusTCP(new NetPort(), new WaitEvent());
            var param = CommuParam.CreateDefault();
            // ServeTcp(0) makes the simulator bind a free port and returns that port, so no fixed
            // port number is needed.
            var net = NetParam.Create(IPAddress.Loopback, sim.ServeTcp(0), ProtocolType.Tcp);
            net.Station = sim.Station;
            param.NetPortParam = net;
            device.CommuPortParam = param;
            Assert.True(device.OpenPort());
        }

        public MotionDeviceTests() => Connect(device, sim);

        public void Dispose()
        {
            device.CloseLinkPort();
            sim.Dispose();
        }

        [Fact]
        public void OpenAndClose()
        {
            Assert.True(device.PortIsOpen);
            Assert.Equal(PortType.Net, device.PortType);
            Assert.Equal(3, device.StationID);
            device.CloseLinkPort();
            Assert.False(device.PortIsOpen);
        }

        [Fact]
        public void Identification()
        {
            Assert.Equal(ModbusResult.Ok, device.ReadID());
            // The expected value is the station times 256 plus the first unique-id byte: with
            // station 3 and a first byte of 0x10 it would be 768 + 16 = 784.
            Assert.Equal(3 * 256 + sim.UniqueId[0], device.UniqueID);
            byte[] id = null, mac = null;
            Assert.Equal(ModbusResult.Ok, device.ReadUniqueID(ref id));
            Assert.Equal(sim.UniqueId.Take(2), id);
            Assert.Equal(ModbusResult.Ok, device.ReadMacID(ref mac));
            Assert.Equal(sim.Mac, mac);
            Assert.Equal(ModbusResult.Ok, device.WriteOem("OEM1", 4));
            Assert.Equal("OEM1", sim.Oem);
            // The key is the first two unique-id bytes read little-endian. SetEncryptKey sends
            // those same two bytes to the simulator as its cipher.
            Assert.Equal(BitConverter.ToUInt16(sim.UniqueId, 0), device.GetEncryptKey());
            Assert.Equal(ModbusResult.Ok, device.SetEncryptKey());
            Assert.Equal(sim.UniqueId.Take(2), sim.Cipher);
        }

        [Fact]
        public void ReadCoilsOfAnyOffsetAndCount()
        {
            foreach (int i in new[] { 16, 18, 27, 28 }) sim.Coils[i] = 1;
            byte[] coils = new byte[2];
            // Coils 16, 18, 27 and 28 land at bits 0, 2, 11 and 12 of the result. Bits 0 and 2
            // make 0x05 in byte 0. Bits 11 and 12 are bits 3 and 4 of byte 1, giving 0x18.
            Assert.Equal(ModbusResult.Ok, device.ReadCoils(3, RegType.M, 16, 13, ref coils));
            Assert.Equal(new byte[] { 0x05, 0x18 }, coils);
            BitArray bits = new BitArray(13);
            Assert.Equal(ModbusResult.Ok, device.ReadCoils(3, RegType.M, 16, 13, ref bits));
            Assert.Equal(new[] { 0, 2, 11, 12 }, Enumerable.Range(0, 13).Where(i => bits[i]));

            // From an offset that is no multiple of eight, bit i is coil offset + i.
            for (int i = 0; i < 16; i++) sim.Coils[i] = (byte)((0x49B5 >> i) & 1);
            // 0x49B5 sets coils 0, 2, 4, 5, 7, 8, 11 and 14. Reading 11 coils from offset 3 picks
            // up 4, 5, 7, 8 and 11 as bits 1, 2, 4, 5 and 8, which pack as 0x36 and 0x01.
            Assert.Equal(ModbusResult.Ok, device.ReadCoils(3, RegType.M, 3, 11, ref coils));
            Assert.Equal(new byte[] { 0x36, 0x01 }, coils);
            bits = new BitArray(11);
            Assert.Equal(ModbusResult.Ok, device.ReadCoils(3, RegType.M, 3, 11, ref bits));
            Assert.Equal(new[] { 1, 2, 4, 5, 8 }, Enumerable.Range(0, 11).Where(i => bits[i]));
            byte[] one = new byte[1];
            // Coils 10 to 14 include set coils 11 and 14 as bits 1 and 4, so a single byte of 0x12
            // holds the whole answer.
            Assert.Equal(ModbusResult.Ok, device.ReadCoils(3, RegType.M, 10, 5, ref one));
            Assert.Equal(0x12, one[0]);
        }

        [Fact]
        public void WriteCoilsKeepsTheNeighboursOfItsBytes()
        {
            for (int i = 8; i < 16; i++) sim.Coils[i] = 1;
            // Coils 10 to 12 sit inside the byte for coils 8 to 15, and only those three may
            // change. Coils 10 and 12 become 0, while coils 8, 9, 11 and 13 to 15 stay 1.
            Assert.Equal(ModbusResult.Ok, device.WriteCoils(3, RegType.M, 10, 3, new BitArray(new[] { false, true, false })));
            Assert.Equal(new byte[] { 1, 1, 0, 1, 0, 1, 1, 1 }, sim.Coils.Skip(8).Take(8));
        }

        [Fact]
        public void RegisterReadsAndWrites()
        {
            sim.Regs[40] = 0x5678;
            sim.Regs[41] = 0x1234;
            uint dword = 0;
            // A uint read takes two registers, with the lower address as the low word: 0x5678 at
            // 40 and 0x1234 at 41 give 0x12345678.
            Assert.Equal(ModbusResult.Ok, device.ReadReg(3, RegType.D, 40, ref dword));
            Assert.Equal(0x12345678u, dword);
            Assert.Equal(ModbusResult.Ok, device.WriteReg(3, RegType.D, 42, 99));
            Assert.Equal(99, sim.Regs[42]);
            // A count of 3 with only two values is refused as Err, and nothing is written, so
            // register 50 stays 0.
            Assert.Equal(ModbusResult.Err, device.WriteRegs(3, RegType.D, 50, 3, new ushort[] { 1, 2 }));
            Assert.Equal(0, sim.Regs[50]);
            Assert.Equal(ModbusResult.Ok, device.WriteRegs(3, RegType.D, 50, 2, new ushort[] { 1, 2 }));
            ushort[] regs = new ushort[2];
            Assert.Equal(ModbusResult.Ok, device.ReadRegs(3, RegType.D, 50, ref regs));
            Assert.Equal(new ushort[] { 1, 2 }, regs);
        }

        [Fact]
        public void PlcPropertiesFileRoundTrip()
        {
            var prop = new PLCProp { name = "PLC-7", plc_model = 7, x_num = 16, user_prog_size = 123456, ReservedBytes = new byte[PLCProp.PLC_RESERVE_BYTE], ReservedDwords = new uint[4 * PLCProp.PLC_RESERVE_DWORD] };
            byte[] image = prop.save();
            // A 10-byte prefix of the properties image is refused. Only the full image from save
            // is accepted and reads back intact.
            Assert.Equal(ModbusResult.Err, device.WriteFile(3, MODBUS_FILE_TYPE.MODBUS_FILE_PLC_PROP, image.Take(10).ToArray(), null));
            Assert.Equal(ModbusResult.Ok, device.WriteFile(3, MODBUS_FILE_TYPE.MODBUS_FILE_PLC_PROP, image, null));
            byte[] back = new byte[image.Length];
            Assert.Equal(ModbusResult.Ok, device.ReadFile(3, MODBUS_FILE_TYPE.MODBUS_FILE_PLC_PROP, ref back));
            var loaded = new PLCProp();
            Assert.True(loaded.load(back));
            // Only these four fields are compared after load; the reserved arrays stay all zero
            // and are not checked.
            Assert.Equal((prop.name, prop.plc_model, prop.x_num, prop.user_prog_size), (loaded.name, loaded.plc_model, loaded.x_num, loaded.user_prog_size));
        }

        [Fact]
        public void SerialLinkAndReadTimeout()
        {
            var serial = NewDevice();
            serial.ModbusIns = new ModbusRTU(new Serial(), new WaitEvent());
            var param = CommuParam.CreateDefault();
            param.Mode = PortType.Serial;
            // ServeRtu returns the path of the serial line the simulator answers on. The 500 given
            // here is the read timeout that GetCommuReadTimeOut reports back.
            var line = SerialParam.Create(sim.ServeRtu(), 9600, Parity.None, 8, StopBits.One, 500);
            line.Station = 3;
            param.SerialPortParam = line;
            serial.CommuPortParam = param;
            Assert.True(serial.OpenPort());
            Assert.Equal(500, serial.GetCommuReadTimeOut());
            Assert.True(serial.SetCommuReadTimeOut(700));
            Assert.Equal(700, serial.GetCommuReadTimeOut());
            // The fixture's device uses a network link, where setting the serial read timeout
            // returns false.
            Assert.False(device.SetCommuReadTimeOut(700));
            sim.Regs[1] = 31;
            ushort word = 0;
            Assert.Equal(ModbusResult.Ok, serial.ReadReg(3, RegType.D, 1, ref word));
            Assert.Equal(31, word);
            serial.CloseLinkPort();
        }
    }
}
