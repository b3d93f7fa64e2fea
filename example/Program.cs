// One pass through the jobs of MotionDevice against the device stand-in (stubs/DeviceSim).
// The argument is the stand-in's TCP port on 127.0.0.1, or the path of its RTU pseudo-terminal.
using System;
using System.Collections;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus;
using MotionController;
using MotionController.firmware;
using MotionController.parse;

// Builds one MotionDevice from Registers.xml, then runs its jobs one after another: open and
// identify, then write and read back three D registers, four M coils and the PLC property file.
// After that it starts the monitor with one cyclic read and one queued write. Every result is
// printed and none is checked, so a failed step shows in the output while the later steps still
// run. The three-second sleep gives the monitor's cycles time to run before the cache is read, and
// Stop and CloseLinkPort end it.
if (args.Length != 1)
{
    Console.WriteLine("usage: Example PORT | /dev/pts/N");
    return;
}
var device = new MotionDevice(FunctionXMLParse.XmlHome + "Registers.xml", true);
var param = CommuParam.CreateDefault();
// A path starting with "/" selects RTU over a serial line at 9600 baud, no parity, 8 data bits and
// one stop bit. Anything else goes to int.Parse as a TCP port on the loopback address, and text
// that is not a number makes it throw.
if (args[0].StartsWith("/"))
{
    device.ModbusIns = new ModbusRTU(new Serial(), new WaitEvent());
    param.Mode = PortType.Serial;
    var line = SerialParam.Create(args[0], 9600, Parity.None, 8, StopBits.One, 1000);
    line.Station = 1;
    param.SerialPortParam = line;
}
else
{
    device.ModbusIns = new ModbusTCP(new NetPort(), new WaitEvent());
    var net = NetParam.Create(IPAddress.Loopback, int.Parse(args[0]), ProtocolType.Tcp);
    net.Station = 1;
    param.NetPortParam = net;
}
device.CommuPortParam = param;
// The station is read once, after CommuPortParam is assigned, and passed to every synchronous read
// and write below.
int station = device.StationID;

Console.WriteLine("register map: " + string.Join(" ", device.GetRegNames()));
Console.WriteLine("open: " + device.OpenPort());
Console.WriteLine("ReadID: " + device.ReadID() + ", UniqueID " + device.UniqueID);

// The read and write calls take offsets, so D10 is turned into one here with Address2Offset. The
// same d10 is used again for the monitor's cyclic read and its queued write.
int d10 = device.Address2Offset(RegType.D, 10);
Console.WriteLine("write " + device.RegFormatString(RegType.D, 10) + "..: " + device.WriteRegs(station, RegType.D, d10, 3, new ushort[] { 100, 200, 300 }));
ushort[] regs = new ushort[3];
Console.WriteLine("read back: " + device.ReadRegs(station, RegType.D, d10, ref regs) + " " + string.Join(", ", regs));

// The BitArray's four values go to M0..M3 in order, and the read back fills a second BitArray of
// the same length.
int m0 = device.Address2Offset(RegType.M, 0);
Console.WriteLine("write M0..M3: " + device.WriteCoils(station, RegType.M, m0, 4, new BitArray(new[] { true, false, true, true })));
var coils = new BitArray(4);
Console.WriteLine("read back: " + device.ReadCoils(station, RegType.M, m0, 4, ref coils) + " " + string.Join(", ", coils.Cast<bool>()));

// The reserved arrays are sized from PLCProp's constants before save turns the structure into the
// byte image that is written below.
var prop = new PLCProp { name = "Example PLC", plc_model = 2, x_num = 16, y_num = 16, ReservedBytes = new byte[PLCProp.PLC_RESERVE_BYTE], ReservedDwords = new uint[4 * PLCProp.PLC_RESERVE_DWORD] };
byte[] image = prop.save();
Console.WriteLine("write PLC properties: " + device.WriteFile(station, MODBUS_FILE_TYPE.MODBUS_FILE_PLC_PROP, image, (done, total) => Console.WriteLine($"  {done}/{total} bytes")));
// The read-back buffer has the image's length, so the file read asks for as many bytes as were
// written. The name prints as "?" when load rejects the bytes.
byte[] back = new byte[image.Length];
var loaded = new PLCProp();
Console.WriteLine("read back: " + device.ReadFile(station, MODBUS_FILE_TYPE.MODBUS_FILE_PLC_PROP, ref back) + ", name '" + (loaded.load(back) ? loaded.name : "?") + "', model " + loaded.plc_model);

// Set before Run so that the reports of the first monitor cycle are printed too.
device.ReportMsg = status => Console.WriteLine("monitor: " + status);
device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadReg, RegType.D, d10, 3));
Console.WriteLine("run: " + device.Run());
Console.WriteLine("queued write of 111 to D10: " + device.AsyncWriteReg(RegType.D, d10, 1, 111));
Thread.Sleep(3000);
ushort[] cached = null;
// The cache is indexed by element address (10), not by the offset d10 used above. GetValues fills
// the null array and returns false when the cache holds nothing.
Console.WriteLine("cache of D10..D12: " + (device.Regs[RegType.D].GetValues(10, 3, ref cached) ? string.Join(", ", cached) : "empty"));
Console.WriteLine("stop: " + device.Stop());
device.CloseLinkPort();
Console.WriteLine("open after close: " + device.PortIsOpen);
