/*
 * Connects to a device over an ICommunicate link and keeps a local copy of its memory.
 * LoadRegisters turns a schema-validated XML file into Register objects keyed by RegType, and each
 * Register is split into RegisterSeg ranges that hold a cache buffer. Callers queue ReadParam and
 * WriteParam items, and each collection is guarded by a lock on itself. Run opens the port and
 * starts a CommuWorker whose MonitorDoWork loop calls ProcessCycle about once a second; a cycle
 * sends queued writes in order, then reads polled items through ReadNextParam, caching good data
 * and moving curStatus between Run, Stop and OffLine. The link must be set through ModbusIns, and
 * the port settings through CommuPortParam, before any port call; the register map must be loaded
 * before the address helpers are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Modbus;
using static Modbus.Common;
using MotionController.firmware;
using MotionController.parse;
using MotionController.util;

namespace MotionController
{
	/// <summary>
	/// Bit-per-coil cache. Use Create to get a usable instance: the plain constructor leaves
	/// dataBuffer null, and every member here reads it.
	/// </summary>
	[Serializable]
	public class CoilBuffer : DataBuffer
	{
		public BitArray dataBuffer;

		public CoilBuffer()
		{
		}

		public override int Count
		{
			get
			{
				return this.dataBuffer.Count;
			}
		}

		public static CoilBuffer Create(int count)
		{
			CoilBuffer coilBuffer = new CoilBuffer();
			coilBuffer.dataBuffer = new BitArray(count);
			return coilBuffer;
		}

		/// <summary>
		/// Copies count bits, taken from the packed bytes through BitArrayUtility.Get, into
		/// dataBuffer starting at offset. For example, offset 3 and count 2 set dataBuffer[3] from
		/// source bit 0 and dataBuffer[4] from bit 1. The range check at the top ensures the loop
		/// always ends through the early return. It returns false for null input, a negative
		/// offset, a count of zero or less, or a range past the end.
		/// </summary>
		public bool SetValues(int offset, int count, byte[] buffers)
		{
			if (buffers == null || offset < 0 || count <= 0 || offset + count > this.dataBuffer.Count)
			{
				return false;
			}
			int source = 0;
			for (int i = offset; i < this.dataBuffer.Count; i++)
			{
				this.dataBuffer[i] = BitArrayUtility.Get(buffers, source);
				source++;
				if (source >= count)
				{
					return true;
				}
			}
			return true;
		}

		/// <summary>
		/// Same as the byte overload, but the number of bits copied is the length of buffers and
		/// the loop ends with a break.
		/// </summary>
		public bool SetValues(int offset, BitArray buffers)
		{
			if (buffers == null || offset < 0 || buffers.Count <= 0 || offset + buffers.Count > this.dataBuffer.Count)
			{
				return false;
			}
			int source = 0;
			for (int i = offset; i < this.dataBuffer.Count; i++)
			{
				this.dataBuffer[i] = buffers[source];
				source++;
				if (source >= buffers.Count)
				{
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Copies count bits starting at offset into buffers, index 0 first. A null buffers gets a
		/// new array. An existing array has its Length set to count, which cuts it short or pads it
		/// with false. For example, offset 2 and count 3 return cached bits 2, 3 and 4.
		/// </summary>
		public bool GetValues(int offset, int count, ref BitArray buffers)
		{
			if (offset < 0 || count <= 0 || offset + count > this.dataBuffer.Count)
			{
				return false;
			}
			if (buffers == null)
			{
				buffers = new BitArray(count);
			}
			else
			{
				buffers.Length = count;
			}
			for (int i = 0; i < count; i++)
			{
				buffers[i] = this.dataBuffer[offset + i];
			}
			return true;
		}

		/// <summary>
		/// Packs the bits in least-significant-bit-first order: bit i lands in byte i / 8 at bit
		/// position i % 8. With 10 bits, the array has (10 - 1) / 8 + 1 = 2 bytes, and bit 9 sets
		/// bit 1 of byte 1. With 0 bits, integer division still gives one zero byte. Each bit is
		/// added at most once, so the addition acts as a bitwise OR.
		/// </summary>
		public override byte[] toBytes()
		{
			int count = this.dataBuffer.Count;
			byte[] bytes = new byte[(count - 1) / MotionDevice.byte_bits + 1];
			int byteIndex = 0;
			for (int i = 0; i < count; i++)
			{
				int bit = i % MotionDevice.byte_bits;
				if (i != 0 && bit == 0)
				{
					byteIndex++;
				}
				if (this.dataBuffer[i])
				{
					bytes[byteIndex] = (byte)(bytes[byteIndex] + (1 << bit));
				}
			}
			return bytes;
		}
	}

	/// <summary>
	/// Enables progress reporting and cancellation. Its own DoWork handler does nothing, so the
	/// real work is whatever handler the owner attaches; Run attaches MonitorDoWork.
	/// </summary>
	public class CommuWorker : BackgroundWorker
	{
		public CommuWorker()
		{
			base.WorkerReportsProgress = true;
			base.WorkerSupportsCancellation = true;
			base.DoWork += this.OnDoWork;
		}

		private void OnDoWork(object sender, DoWorkEventArgs e)
		{
		}
	}

	/// <summary>
	/// Common base of the coil and word caches, so that a read result can be handled as one type
	/// before it is cached.
	/// </summary>
	[Serializable]
	public abstract class DataBuffer
	{
		protected DataBuffer()
		{
		}

		public abstract byte[] toBytes();

		public abstract int Count { get; }
	}

	/// <summary>
	/// Pair of two strings. Create is the only way to build one from outside, and the values cannot
	/// change afterwards.
	/// </summary>
	public class FuncDefine
	{
		private string sourceName;

		private string defineName;

		public static FuncDefine Create(string source, string def)
		{
			return new FuncDefine
			{
				sourceName = source,
				defineName = def
			};
		}

		private FuncDefine()
		{
		}

		public string SourceName
		{
			get
			{
				return this.sourceName;
			}
		}

		public string DefineName
		{
			get
			{
				return this.defineName;
			}
		}
	}

	public partial class MotionDevice
	{
		/// <summary>
		/// Bits per byte, used everywhere coil counts are turned into packed byte lengths.
		/// </summary>
		public const int byte_bits = 8;

		/// <summary>
		/// Built by LoadRegisters and replaced under registersLock. It is null when loading failed
		/// or has not run. Regs and GetRegNames read it without taking the lock.
		/// </summary>
		private Dictionary<RegType, Register> registers;

		private object statusLock;

		public MotionDevice.StatusDelegate _StatusChangedEvent;

		/// <summary>
		/// Run replaces this with a new instance each time it starts the monitor, so IsMonitor and
		/// Stop always look at the latest worker.
		/// </summary>
		private CommuWorker commuWorker;

		/// <summary>
		/// Only checked by PowerOnStop and cleared after failures; nothing shown here adds to it.
		/// </summary>
		private List<ReadParam> pendingReadParams;

		/// <summary>
		/// Polled round-robin by ReadNextParam, with readIndex as the cursor. The list itself is
		/// the lock used by every method that touches it.
		/// </summary>
		private List<ReadParam> readParams;

		/// <summary>
		/// Each cycle resets ActionFlag on every entry before reading.
		/// </summary>
		private List<ShiftReadParam> shiftReadParams;

		/// <summary>
		/// First in, first out: queued writes go out in the order they were added, on the next
		/// cycle.
		/// </summary>
		private Queue<WriteParam> writeQueue;

		/// <summary>
		/// Position of the next item in readParams. It is read and advanced under the readParams
		/// lock, and wraps to 0 once it reaches Count, including after the list shrinks.
		/// </summary>
		private int readIndex;

		private object registersLock;

		/// <summary>
		/// Called with the new status for every status set other than Stop, while statusLock is
		/// held. If it throws, the setter catches the exception and leaves curStatus at None.
		/// </summary>
		public MotionDevice.ReportMessageEvent ReportMsg;

		private CommuParam commuParam;

		private ICommunicate communicate;

		/// <summary>
		/// Set by Run before the worker starts, and cleared by Stop and when MonitorDoWork exits.
		/// Run uses it to avoid starting a second worker.
		/// </summary>
		private bool monitorRunning;

		private object syncRoot;

		private MotionDevice.Status curStatus;

		/// <summary>
		/// Creates the locks and empty queues. The register map is loaded only when commu is true;
		/// otherwise registers stays null until InitRegs is called.
		/// </summary>
		public MotionDevice(string regIniPath, bool commu)
		{
			this.statusLock = new object();
			this.syncRoot = new object();
			this.registersLock = new object();
			this.commuWorker = new CommuWorker();
			this.pendingReadParams = new List<ReadParam>();
			this.readParams = new List<ReadParam>();
			this.shiftReadParams = new List<ShiftReadParam>();
			this.writeQueue = new Queue<WriteParam>();
			if (commu)
			{
				this.InitRegs(regIniPath);
			}
		}

		/// <summary>
		/// Needs CommuPortParam to be set. Mode chooses whether the station comes from the serial
		/// or the network settings.
		/// </summary>
		public int StationID
		{
			get
			{
				return this.CommuPortParam.Mode == PortType.Serial ? this.CommuPortParam.SerialPortParam.Station : this.CommuPortParam.NetPortParam.Station;
			}
		}

		/// <summary>
		/// Reads the status under statusLock. If anything throws, the status is reset to None and
		/// None is returned.
		/// </summary>
		public MotionDevice.Status GetCurStatus()
		{
			MotionDevice.Status result;
			try
			{
				Monitor.Enter(this.statusLock);
				result = this.curStatus;
			}
			catch (Exception)
			{
				this.curStatus = MotionDevice.Status.None;
				result = MotionDevice.Status.None;
			}
			finally
			{
				Monitor.Exit(this.statusLock);
			}
			return result;
		}

		public Dictionary<RegType, Register> Regs
		{
			get
			{
				return this.registers;
			}
		}

		/// <summary>
		/// Names come out in the dictionary's enumeration order, with one entry per loaded RegType.
		/// </summary>
		public string[] GetRegNames()
		{
			List<string> list = new List<string>();
			foreach (KeyValuePair<RegType, Register> keyValuePair in this.registers)
			{
				list.Add(keyValuePair.Value.Name);
			}
			return list.ToArray();
		}

		/// <summary>
		/// Directory of this assembly, with forward slashes and a trailing slash. It is an empty
		/// string if the location cannot be resolved.
		/// </summary>
		public string ApplicationPath
		{
			get
			{
				string result;
				try
				{
					result = Path.GetDirectoryName(typeof(MotionDevice).Assembly.Location).Replace('\\', '/') + "/";
				}
				catch (Exception)
				{
					result = "";
				}
				return result;
			}
		}

		/// <summary>
		/// Fixed file name placed after FunctionXMLParse.XmlHome.
		/// </summary>
		public string FunctionXmlPath
		{
			get
			{
				return FunctionXMLParse.XmlHome + "功能下载.xml";
			}
		}

		public CommuParam CommuPortParam
		{
			get
			{
				return this.commuParam;
			}
			// Only stored: OpenPort and Run open the port with these parameters.
			set
			{
				this.commuParam = value;
			}
		}

		/// <summary>
		/// Write-only. Every port, status and transfer method dereferences this link, so it must be
		/// set before they are used. OnModbusChanged only returns true.
		/// </summary>
		public ICommunicate ModbusIns
		{
			set
			{
				this.communicate = value;
				this.OnModbusChanged();
			}
		}

		public WaitEvent Wait
		{
			get
			{
				return this.communicate.Wait;
			}
		}

		public PortType PortType
		{
			get
			{
				return this.CommuPortParam.Mode;
			}
		}

		/// <summary>
		/// True while the current worker's DoWork is running. This can differ from MonitorIsOK,
		/// which Run sets true about 500 ms before the worker starts.
		/// </summary>
		public bool IsMonitor
		{
			get
			{
				return this.commuWorker.IsBusy;
			}
		}

		public bool MonitorIsOK
		{
			get
			{
				return this.monitorRunning;
			}
		}

		public bool PortIsOpen
		{
			get
			{
				return this.communicate.IsOpened();
			}
		}

		/// <summary>
		/// Adds without taking the list lock, unlike AddReadParam, so a caller must already hold
		/// it.
		/// </summary>
		private void AddReadParamCore(ReadParam param)
		{
			this.readParams.Add(param);
		}

		/// <summary>
		/// The list allows duplicates, and a duplicate is polled once per round for each time it
		/// appears.
		/// </summary>
		public void AddReadParam(ReadParam param)
		{
			Monitor.Enter(this.readParams);
			this.readParams.Add(param);
			Monitor.Exit(this.readParams);
		}

		public void AddReadParam(ReadParam[] readParams)
		{
			Monitor.Enter(this.readParams);
			foreach (ReadParam readParam in readParams)
			{
				this.readParams.Add(readParam);
			}
			Monitor.Exit(this.readParams);
		}

		/// <summary>
		/// Takes the same list lock as the cycle's ActionFlag reset, so additions never interleave
		/// with that loop.
		/// </summary>
		public void AddShiftReadParam(ShiftReadParam shiftReadParam)
		{
			Monitor.Enter(this.shiftReadParams);
			this.shiftReadParams.Add(shiftReadParam);
			Monitor.Exit(this.shiftReadParams);
		}

		public void AddShiftReadParam(ShiftReadParam[] shiftReadParams)
		{
			Monitor.Enter(this.shiftReadParams);
			foreach (ShiftReadParam item in shiftReadParams)
			{
				this.shiftReadParams.Add(item);
			}
			Monitor.Exit(this.shiftReadParams);
		}

		/// <summary>
		/// List.Remove removes only the first matching entry, and ReadParam and ShiftReadParam are
		/// matched by reference unless Equals is overridden elsewhere.
		/// </summary>
		public void RemoveShiftReadParam(ShiftReadParam shiftReadParam)
		{
			Monitor.Enter(this.shiftReadParams);
			this.shiftReadParams.Remove(shiftReadParam);
			Monitor.Exit(this.shiftReadParams);
		}

		public void RemoveShiftReadParam(ShiftReadParam[] shiftReadParams)
		{
			Monitor.Enter(this.shiftReadParams);
			foreach (ShiftReadParam item in shiftReadParams)
			{
				this.shiftReadParams.Remove(item);
			}
			Monitor.Exit(this.shiftReadParams);
		}

		private void RemoveReadParamCore(ReadParam param)
		{
			this.readParams.Remove(param);
		}

		/// <summary>
		/// Removes only the first entry that matches by reference, so each duplicate needs its own
		/// call.
		/// </summary>
		public void RemoveReadParam(ReadParam param)
		{
			Monitor.Enter(this.readParams);
			this.readParams.Remove(param);
			Monitor.Exit(this.readParams);
		}

		public void RemoveReadParam(ReadParam[] readParams)
		{
			Monitor.Enter(this.readParams);
			foreach (ReadParam readParam in readParams)
			{
				this.readParams.Remove(readParam);
			}
			Monitor.Exit(this.readParams);
		}

		public void AddWriteParam(WriteParam param)
		{
			Monitor.Enter(this.writeQueue);
			this.writeQueue.Enqueue(param);
			Monitor.Exit(this.writeQueue);
		}

		/// <summary>
		/// Only queues a one-coil write built from status. The frame is sent later, when
		/// ProcessCycle drains the queue.
		/// </summary>
		public bool AsyncWriteBit(RegType regType, int address, int bit, bool status)
		{
			// A one-coil buffer packs to a single byte: 0x01 for true, 0x00 for false.
			CoilBuffer coilBuffer = CoilBuffer.Create(1);
			coilBuffer.dataBuffer[0] = status;
			WriteParam item = WriteParam.CreateCoil(ModbusFuncCode.WriteSingleCoil, regType, address, 1, coilBuffer.toBytes());
			this.AddWriteParam(item);
			return true;
		}

		/// <summary>
		/// The map is swapped as a whole under the lock. A failed load leaves it null, not partly
		/// filled.
		/// </summary>
		public void InitRegs(string regIniPath)
		{
			Monitor.Enter(this.registersLock);
			this.registers = this.LoadRegisters(regIniPath);
			Monitor.Exit(this.registersLock);
		}

		/// <summary>
		/// External resources are not resolved, and Validate with a null handler throws on the
		/// first schema error. Offset is parsed as hex through ParseHex, while the other segment
		/// fields are passed to RegisterSeg.Create as text. Any failure returns null: a schema
		/// error, a missing node, enum text that does not parse, or a RegType that repeats
		/// (Dictionary.Add throws).
		/// </summary>
		private Dictionary<RegType, Register> LoadRegisters(string path)
		{
			Dictionary<RegType, Register> map = null;
			try
			{
				map = new Dictionary<RegType, Register>();
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.XmlResolver = null;
				xmlDocument.Schemas.Add(FuncXMLSchema.GetSchema(FuncXMLSchema.SchemaType.RegisterDefine));
				xmlDocument.Load(path);
				xmlDocument.Validate(null);
				XmlNodeList blocks = xmlDocument.GetElementsByTagName("Block");
				foreach (XmlNode block in blocks)
				{
					string name = block.SelectSingleNode("Name").InnerText;
					RegType regType = (RegType)Enum.Parse(typeof(RegType), block.SelectSingleNode("RegType").InnerText);
					DataType dataType = (DataType)Enum.Parse(typeof(DataType), block.SelectSingleNode("DataType").InnerText);
					RegFormat regFormat = (RegFormat)Enum.Parse(typeof(RegFormat), block.SelectSingleNode("RegFormat").InnerText);
					List<RegisterSeg> segs = new List<RegisterSeg>();
					XmlNodeList segNodes = block.SelectSingleNode("RegisterSegs").SelectNodes("RegisterSeg");
					foreach (XmlNode segNode in segNodes)
					{
						RegisterSeg seg = RegisterSeg.Create(segNode.SelectSingleNode("Address").InnerText, segNode.SelectSingleNode("Length").InnerText, segNode.SelectSingleNode("RegFormatAddress").InnerText, this.ParseHex(segNode.SelectSingleNode("Offset").InnerText), segNode.SelectSingleNode("DataName").InnerText);
						segs.Add(seg);
					}
					Register register = Register.Create(name, regType, dataType, regFormat, segs.ToArray());
					map.Add(regType, register);
				}
			}
			catch (Exception)
			{
				map = null;
			}
			return map;
		}

		/// <summary>
		/// Only queues a formatted register write; it is sent by the next cycle.
		/// </summary>
		public bool AsyncWriteReg(RegType regType, int address, int num, uint v)
		{
			WriteParam param = WriteParam.CreateFormatWriteRegs(regType, address, num, v);
			this.AddWriteParam(param);
			return true;
		}

		/// <summary>
		/// Calls Stop only when some read or write list still holds work, and returns Stop's
		/// result. Only the pending list is counted under its lock.
		/// </summary>
		public bool PowerOnStop()
		{
			Monitor.Enter(this.pendingReadParams);
			bool pending = false;
			bool result;
			try
			{
				if (this.pendingReadParams.Count > 0)
				{
					pending = true;
				}
			}
			finally
			{
				Monitor.Exit(this.pendingReadParams);
			}
			if (this.readParams.Count > 0)
			{
				pending = true;
			}
			if (this.shiftReadParams.Count > 0)
			{
				pending = true;
			}
			if (this.writeQueue.Count > 0)
			{
				pending = true;
			}
			if (pending)
			{
				result = this.Stop();
			}
			else
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Only serial links accept a new timeout. Other port types return false and keep their
		/// timeout unchanged.
		/// </summary>
		public bool SetCommuReadTimeOut(int timeOut)
		{
			if (this.communicate.PortType == PortType.Serial)
			{
				this.communicate.ReceiveTimeOut = timeOut;
				return true;
			}
			return false;
		}

		public int GetCommuReadTimeOut()
		{
			// Link types other than serial and network report 200.
			int result = 200;
			if (this.communicate.PortType == PortType.Serial)
			{
				result = this.communicate.ReceiveTimeOut;
			}
			else if (this.communicate.PortType == PortType.Net)
			{
				result = this.communicate.ReceiveTimeOut;
			}
			return result;
		}

		/// <summary>
		/// OnPortOpened runs only after OpenCommuPort succeeds.
		/// </summary>
		public bool OpenPort()
		{
			if (this.OpenCommuPort())
			{
				this.OnPortOpened();
				return true;
			}
			return false;
		}

		private bool OnModbusChanged()
		{
			return true;
		}

		private bool ResetMonitor()
		{
			return false;
		}

		/// <summary>
		/// When the monitor is running, Stop blocks until the worker has finished. The link is then
		/// closed whether or not a monitor was running.
		/// </summary>
		public void CloseLinkPort()
		{
			if (this.IsMonitor)
			{
				this.Stop();
				Thread.Sleep(50);
				this.ResetMonitor();
				Thread.Sleep(50);
			}
			this.communicate.Closed();
		}

		/// <summary>
		/// Returns true whatever StartMotionCore does.
		/// </summary>
		public bool StartMotion()
		{
			this.StartMotionCore();
			return true;
		}

		public bool StopMotion()
		{
			return true;
		}

		/// <summary>
		/// Byte length of a read's data. Coil kinds (RegType below D) pack 8 per byte and round up,
		/// so 10 coils give 2 bytes. Word kinds take Count × Helper.word_bytes.
		/// </summary>
		private int CalcDataLength(ReadParam param)
		{
			int result = 0;
			if (param.RegType < RegType.D)
			{
				result = param.Count / byte_bits;
				if (param.Count % byte_bits > 0)
				{
					result++;
				}
			}
			else
			{
				result = param.Count * Helper.word_bytes;
			}
			return result;
		}

		/// <summary>
		/// Same sizing rule as CalcDataLength, but from explicit arguments. For example, 17 coils
		/// give 3 bytes.
		/// </summary>
		public int CalBitLength(RegType regType, int address, int count)
		{
			int result = 0;
			if (regType < RegType.D)
			{
				result = count / byte_bits;
				if (count % byte_bits > 0)
				{
					result++;
				}
			}
			else
			{
				result = count * Helper.word_bytes;
			}
			return result;
		}

		/// <summary>
		/// Holds the lock on the list for the whole batch. Exceptions are swallowed and reported as
		/// success; only a read that finds no ReadParam returns false.
		/// </summary>
		private bool ReadParamsBatch(List<ReadParam> paramList)
		{
			bool result;
			try
			{
				Monitor.Enter(paramList);
				// Four times the list length, so one batch always covers the whole list and the
				// outer loop makes one pass. An empty list skips both loops and returns true.
				int batchSize = paramList.Count * 4;
				int start = 0;
				while (start < paramList.Count)
				{
					Thread.Sleep(50);
					int index = 0;
					while (index < batchSize && start + index < paramList.Count)
					{
						Thread.Sleep(50);
						// ReadNextParam reads whichever readParams entry its own readIndex points
						// to, not paramList[start + index]. It returns false only when readParams
						// is empty.
						if (!this.ReadNextParam())
						{
							result = false;
							return result;
						}
						// Ends the batch once the running index plus the data length passes 250.
						// For example, an item of 2008 coils needs 2008 / 8 = 251 bytes, so the
						// batch stops after its first read.
						if (index + this.CalcDataLength(paramList[start + index]) > 250)
						{
							break;
						}
						// Finds every item with the same function code, type, offset and count as
						// the current one, and checks only the first of them. If that first match
						// sits before the current position, the current item repeats an earlier
						// one and the batch ends. For example, in [A, B, A'] with A' equal to A,
						// the batch stops at index 2.
						using (List<ReadParam>.Enumerator enumerator = (from a in paramList
						where a.FuncCode == paramList[start + index].FuncCode && a.RegType == paramList[start + index].RegType && a.Offset == paramList[start + index].Offset && a.Count == paramList[start + index].Count
						select a).ToList<ReadParam>().GetEnumerator())
						{
							if (enumerator.MoveNext())
							{
								ReadParam current = enumerator.Current;
								bool isFirst = false;
								if (paramList.IndexOf(current) >= start + index)
								{
									isFirst = true;
								}
								if (!isFirst)
								{
									break;
								}
							}
						}
						// A full pass sleeps at least 50 ms, plus 70 ms per item, plus 50 ms: 3
						// items take at least 310 ms.
						Thread.Sleep(20);
						index++;
					}
					Thread.Sleep(50);
					start += batchSize;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(paramList);
			}
			result = true;
			return result;
		}

		/// <summary>
		/// Reads one polled item and returns true even when the read failed. It returns false only
		/// when there is nothing to poll.
		/// </summary>
		private bool ReadNextParam()
		{
			if (this.readParams.Count == 0)
			{
				return false;
			}
			int failures = 0;
			ReadParam readParam = null;
			lock (this.readParams)
			{
				if (this.readIndex >= this.readParams.Count)
				{
					this.readIndex = 0;
				}
				readParam = this.readParams[this.readIndex];
				this.readIndex++;
			}
			Modbus.ModbusResult modbusResult = Modbus.ModbusResult.Ok;
			DataBuffer values = null;
			int attempts = 0;
			// Up to 5 attempts. After 4 consecutive failures (failures reaches 4), the next pass marks
			// the device offline and clears every read and write queue.
			while (attempts < 5)
			{
				// Coils are read into a CoilBuffer. Holding and input registers are read into a
				// RegBuffer sized by Count.
				if (readParam.FuncCode == ModbusFuncCode.ReadCoil)
				{
					CoilBuffer coilBuffer = CoilBuffer.Create(readParam.Count);
					modbusResult = this.ReadCoils(coilBuffer, readParam.Offset, readParam.Count);
					values = coilBuffer;
				}
				else if (readParam.FuncCode == ModbusFuncCode.ReadReg)
				{
					RegBuffer regBuffer = RegBuffer.Create(readParam.Count);
					modbusResult = this.ReadRegs(regBuffer, ModbusFuncCode.ReadReg, readParam.Offset);
					values = regBuffer;
				}
				else if (readParam.FuncCode == ModbusFuncCode.ReadInputReg)
				{
					RegBuffer inputRegBuffer = RegBuffer.Create(readParam.Count);
					modbusResult = this.ReadRegs(inputRegBuffer, ModbusFuncCode.ReadInputReg, readParam.Offset);
					values = inputRegBuffer;
				}
				// Run is set and reported only on a transition into Run, not on every successful
				// read.
				// Every good read goes to the register cache.
				if (Modbus.ModbusResult.Ok == modbusResult)
				{
					this.CacheValues(readParam, values);
					if (MotionDevice.Status.Run.Equals(this.curStatus))
					{
						break;
					}
					this.SetStatus(MotionDevice.Status.Run);
					break;
				}
				else if (failures == 4)
				{
					// If the device is already OffLine, nothing is cleared and nothing is reported
					// again.
					if (MotionDevice.Status.OffLine.Equals(this.curStatus))
					{
						break;
					}
					this.SetStatus(MotionDevice.Status.OffLine);
					// Status is set to OffLine first, so a read failure inside this nested cycle
					// reaches the check above instead of recursing again. Monitor locks are
					// reentrant, so the locks below succeed even though the enclosing
					// ReadParamsBatch holds readParams. Clearing readParams also ends that batch
					// loop, because its bounds read the same list's Count.
					this.ProcessCycle();
					lock (this.readParams)
					{
						this.readParams.Clear();
					}
					lock (this.pendingReadParams)
					{
						this.pendingReadParams.Clear();
					}
					lock (this.shiftReadParams)
					{
						this.shiftReadParams.Clear();
					}
					lock (this.writeQueue)
					{
						this.writeQueue.Clear();
					}
					break;
				}
				else
				{
					failures++;
					attempts++;
				}
			}
			return true;
		}

		/// <summary>
		/// Drains the write queue like ProcessCycle, but a failed write empties every read and
		/// write collection instead of setting Stop. A write whose code and buffer match none of
		/// the branches is dequeued without being sent and counts as Ok.
		/// </summary>
		private bool ProcessWriteQueue()
		{
			Monitor.Enter(this.writeQueue);
			try
			{
				if (this.writeQueue.Count > 0)
				{
					while (this.writeQueue.Count > 0)
					{
						Modbus.ModbusResult modbusResult = Modbus.ModbusResult.Ok;
						WriteParam writeParam = this.writeQueue.Dequeue();
						if (writeParam.FuncCode == ModbusFuncCode.WriteSingleCoil && writeParam.CoilBuffer != null)
						{
							bool coil = BitArrayUtility.Get(writeParam.CoilBuffer, 0);
							// BitConverter.GetBytes on a bool gives one byte, 1 or 0, and that
							// byte is sent as the coil value.
							modbusResult = this.communicate.WriteCoil(this.StationID, writeParam.Offset, BitConverter.GetBytes(coil)[0]);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteMulCoils && writeParam.CoilBuffer != null)
						{
							modbusResult = this.communicate.WriteCoils(this.StationID, writeParam.Offset, writeParam.Count, writeParam.CoilBuffer);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteSingleReg && writeParam.WordBuffer != null)
						{
							ushort reg = writeParam.WordBuffer[0];
							modbusResult = this.communicate.WriteReg(this.StationID, writeParam.Offset, reg);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteMulRegs && writeParam.WordBuffer != null)
						{
							ushort[] regs = writeParam.WordBuffer;
							modbusResult = this.communicate.WriteRegs(this.StationID, writeParam.Offset, regs.Length, regs);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteMulRegs && writeParam.CoilBuffer != null)
						{
							modbusResult = this.communicate.WriteCoils(this.StationID, writeParam.Offset, writeParam.Count, writeParam.CoilBuffer);
						}
						if (Modbus.ModbusResult.Ok != modbusResult)
						{
							// ProcessCycle runs on this thread, which already holds the writeQueue
							// lock. It sends what is left in the queue and makes one read pass
							// before everything is cleared.
							this.ProcessCycle();
							lock (this.readParams)
							{
								this.readParams.Clear();
							}
							lock (this.pendingReadParams)
							{
								this.pendingReadParams.Clear();
							}
							lock (this.shiftReadParams)
							{
								this.shiftReadParams.Clear();
							}
							lock (this.writeQueue)
							{
								this.writeQueue.Clear();
							}
							break;
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(this.writeQueue);
			}
			// The loop runs exactly once, giving one read pass per call.
			int passes = 0;
			lock (this.shiftReadParams)
			{
				foreach (ShiftReadParam shiftReadParam in this.shiftReadParams)
				{
					shiftReadParam.ActionFlag = false;
				}
			}
			while (passes < 1)
			{
				if (!this.ReadParamsBatch(this.readParams))
				{
					return false;
				}
				passes++;
			}
			return true;
		}

		/// <summary>
		/// One monitor cycle: queued writes go out first in order, then ActionFlag is reset on
		/// every shift item, then one batch read runs. A failed write does not end the drain. The
		/// return value is false only when the batch finds nothing to read or when setting the
		/// status throws.
		/// </summary>
		private bool ProcessCycle()
		{
			Monitor.Enter(this.writeQueue);
			try
			{
				if (this.writeQueue.Count > 0)
				{
					while (this.writeQueue.Count > 0)
					{
						Modbus.ModbusResult modbusResult = Modbus.ModbusResult.Ok;
						WriteParam writeParam = this.writeQueue.Dequeue();
						if (writeParam.FuncCode == ModbusFuncCode.WriteSingleCoil && writeParam.CoilBuffer != null)
						{
							bool coil = BitArrayUtility.Get(writeParam.CoilBuffer, 0);
							modbusResult = this.communicate.WriteCoil(this.StationID, writeParam.Offset, BitConverter.GetBytes(coil)[0]);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteMulCoils && writeParam.CoilBuffer != null)
						{
							modbusResult = this.communicate.WriteCoils(this.StationID, writeParam.Offset, writeParam.Count, writeParam.CoilBuffer);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteSingleReg && writeParam.WordBuffer != null)
						{
							ushort reg = writeParam.WordBuffer[0];
							modbusResult = this.communicate.WriteReg(this.StationID, writeParam.Offset, reg);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteMulRegs && writeParam.WordBuffer != null)
						{
							ushort[] regs = writeParam.WordBuffer;
							modbusResult = this.communicate.WriteRegs(this.StationID, writeParam.Offset, regs.Length, regs);
						}
						else if (writeParam.FuncCode == ModbusFuncCode.WriteMulRegs && writeParam.CoilBuffer != null)
						{
							modbusResult = this.communicate.WriteCoils(this.StationID, writeParam.Offset, writeParam.Count, writeParam.CoilBuffer);
						}
						if (Modbus.ModbusResult.Ok != modbusResult)
						{
							// A failed write sets Stop, which is not reported; MonitorDoWork sees
							// Stop at its next check and leaves the loop.
							MotionDevice.Status status = MotionDevice.Status.Stop;
							bool result;
							try
							{
								Monitor.Enter(this.statusLock);
								this.curStatus = status;
								if (!MotionDevice.Status.Stop.Equals(this.curStatus))
								{
									this.ReportMsg(this.curStatus);
								}
							}
							catch (Exception)
							{
								this.curStatus = MotionDevice.Status.None;
								result = false;
								return result;
							}
							finally
							{
								Monitor.Exit(this.statusLock);
							}
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(this.writeQueue);
			}
			int passes = 0;
			lock (this.shiftReadParams)
			{
				foreach (ShiftReadParam shiftReadParam in this.shiftReadParams)
				{
					shiftReadParam.ActionFlag = false;
				}
			}
			while (passes < 1)
			{
				if (!this.ReadParamsBatch(this.readParams))
				{
					return false;
				}
				passes++;
			}
			return true;
		}

		/// <summary>
		/// Acts only for a CommuWorker sender. It loops until cancellation is requested or the
		/// status reads Stop, sleeping 1 s after each cycle. When readParams is empty, ProcessCycle
		/// returns false, Stop is set, and the loop ends after that sleep. On exit, monitorRunning
		/// is cleared so Run can start again.
		/// </summary>
		private void MonitorDoWork(object sender, DoWorkEventArgs e)
		{
			if (sender is CommuWorker)
			{
				while (!(sender as CommuWorker).CancellationPending)
				{
					MotionDevice.Status status = this.GetCurStatus();
					if (MotionDevice.Status.Stop.Equals(status))
					{
						break;
					}
					if (!this.ProcessCycle())
					{
						status = MotionDevice.Status.Stop;
						try
						{
							Monitor.Enter(this.statusLock);
							this.curStatus = status;
							if (!MotionDevice.Status.Stop.Equals(this.curStatus))
							{
								this.ReportMsg(this.curStatus);
							}
						}
						catch (Exception)
						{
							this.curStatus = MotionDevice.Status.None;
						}
						finally
						{
							Monitor.Exit(this.statusLock);
						}
					}
					Thread.Sleep(1000);
				}
				this.monitorRunning = false;
			}
		}

		public bool DialIsStopStatus()
		{
			return true;
		}

		/// <summary>
		/// The link is reopened with the current parameters on every call. The monitor starts only
		/// from None or Run; Stop and OffLine are refused.
		/// </summary>
		public bool Run()
		{
			this.OpenCommuPort();
			if (this.monitorRunning)
			{
				return true;
			}
			Monitor.Enter(this.statusLock);
			MotionDevice.Status status = this.curStatus;
			if (MotionDevice.Status.None.Equals(status))
			{
				Monitor.Exit(this.statusLock);
			}
			else
			{
				if (!MotionDevice.Status.Run.Equals(status))
				{
					Monitor.Exit(this.statusLock);
					return false;
				}
				Monitor.Exit(this.statusLock);
			}
			// The flag is set before the worker runs, so a Run call during the 500 ms sleep below
			// returns true without starting a second worker.
			this.monitorRunning = true;
			// A new worker each time, so MonitorDoWork is never attached twice to the same
			// instance.
			this.commuWorker = new CommuWorker();
			this.commuWorker.DoWork += this.MonitorDoWork;
			Thread.Sleep(500);
			this.commuWorker.RunWorkerAsync();
			return true;
		}

		/// <summary>
		/// Returns false when no monitor was started. Otherwise it requests cancellation and polls
		/// every 1 ms until the worker stops. The worker checks for cancellation only between
		/// cycles, so this can wait through a whole cycle and its 1 s sleep.
		/// </summary>
		public bool Stop()
		{
			if (this.monitorRunning)
			{
				this.monitorRunning = false;
				if (this.commuWorker != null && this.commuWorker.IsBusy)
				{
					this.commuWorker.CancelAsync();
					while (this.commuWorker.IsBusy)
					{
						Thread.Sleep(1);
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false, with curStatus left at None, only when ReportMsg throws.
		/// </summary>
		private bool SetStatus(MotionDevice.Status status)
		{
			try
			{
				Monitor.Enter(this.statusLock);
				this.curStatus = status;
				if (!MotionDevice.Status.Stop.Equals(this.curStatus))
				{
					this.ReportMsg(this.curStatus);
				}
			}
			catch (Exception)
			{
				this.curStatus = MotionDevice.Status.None;
				return false;
			}
			finally
			{
				Monitor.Exit(this.statusLock);
			}
			return true;
		}

		/// <summary>
		/// Maps an element address to its index in the segment caches, computed as Offset + add -
		/// Start of the segment that contains it. For example, a segment with Start 100, Count 50
		/// and Offset 0x20 maps 110 to 32 + 10 = 42. The result is -1 for a negative address, an
		/// unknown type or an address outside every segment. The segments are read after the lock
		/// is released.
		/// </summary>
		public int Address2Offset(RegType regType, int add)
		{
			if (add < 0)
			{
				return -1;
			}
			int result = -1;
			Monitor.Enter(this.registersLock);
			if (!this.registers.ContainsKey(regType))
			{
				Monitor.Exit(this.registersLock);
				return result;
			}
			Register register = this.registers[regType];
			Monitor.Exit(this.registersLock);
			result = register.GetRegAddressOffset(add);
			return result;
		}

		/// <summary>
		/// Inverse of Address2Offset. If the register lock cannot be taken immediately, this gives
		/// -1 instead of waiting.
		/// A register type that is not in the map gives -1 too.
		/// </summary>
		public int Offset2Address(RegType regType, int offset)
		{
			if (offset < 0)
			{
				return -1;
			}
			int triesLeft = offset;
			while (triesLeft >= 0 && Monitor.TryEnter(this.registersLock))
			{
				triesLeft--;
				if (!this.registers.ContainsKey(regType))
				{
					Monitor.Exit(this.registersLock);
					return -1;
				}
				Register register = this.registers[regType];
				Monitor.Exit(this.registersLock);
				RegisterSeg[] regSegs = register.RegSegs;
				foreach (RegisterSeg registerSeg in regSegs)
				{
					// With the segment from Address2Offset (Start 100, Offset 32, Count 50),
					// offset 42 maps back to 100 + 42 - 32 = 110.
					if (offset >= registerSeg.Offset && offset < registerSeg.Offset + registerSeg.Count)
					{
						return registerSeg.Start + offset - registerSeg.Offset;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Adds two steps per unit of offset to the element's Modbus address. For example, a
		/// segment with ModbusAddress 0x1000 and Start 100 gives 0x1005 + 6 = 0x100B for add 105
		/// and offset 3. An unknown type gives -1.
		/// </summary>
		public int IncAdd(RegType reg, int add, int offset)
		{
			if (add < 0)
			{
				return -1;
			}
			Register register = null;
			Monitor.Enter(this.registersLock);
			if (this.registers.ContainsKey(reg))
			{
				register = this.registers[reg];
				Monitor.Exit(this.registersLock);
				return register.GetModbusAddress(add) + offset * 2;
			}
			Monitor.Exit(this.registersLock);
			return -1;
		}

		/// <summary>
		/// Strips only a lowercase "0x" prefix, so "0x1A" and "1A" both give 26. Text that does not
		/// parse throws, and LoadRegisters catches that.
		/// </summary>
		private int ParseHex(string text)
		{
			if (text.StartsWith("0x"))
			{
				text = text.Substring(2);
			}
			return int.Parse(text, NumberStyles.HexNumber);
		}

		/// <summary>
		/// UniqueID is the station times 256 plus the first ID byte. For example, station 3 and
		/// byte 0x12 give 768 + 18 = 786.
		/// </summary>
		public ModbusResult ReadID()
		{
			byte[] id = new byte[2];
			ModbusResult result;
			if (ModbusResult.Ok == (result = this.communicate.ReadUniqueID(this.StationID, ref id)))
			{
				this.UniqueID = this.StationID * 256 + id[0];
			}
			return result;
		}

		public ModbusResult WriteOem(string oem, int oemLen)
		{
			return this.communicate.WriteOem(this.StationID, oem, oemLen);
		}

		public int AnalyseNum(string name)
		{
			return 0;
		}

		/// <summary>
		/// Returns None when no register has this name; if several match, the last one wins.
		/// </summary>
		public RegType String2Reg(string regname)
		{
			RegType result = RegType.None;
			Monitor.Enter(this.registersLock);
			foreach (KeyValuePair<RegType, Register> keyValuePair in (from o in this.registers
			where o.Value.Name.Equals(regname)
			select o).ToList<KeyValuePair<RegType, Register>>())
			{
				result = keyValuePair.Key;
			}
			Monitor.Exit(this.registersLock);
			return result;
		}

		/// <summary>
		/// Builds the register name, an underscore and four uppercase hex digits. For example,
		/// register "M" with ModbusAddress 0x200 at Start 100 gives "M_0205" for address 105. A
		/// mapped address of 0 or less keeps add itself, and an unknown type uses the enum name.
		/// The suffix is the mapped address, so Analyse reads it back as the mapped address, not
		/// add.
		/// </summary>
		public string RegFormatString(RegType regType, int add)
		{
			Monitor.Enter(this.registersLock);
			if (this.registers.ContainsKey(regType))
			{
				Register register = this.registers[regType];
				int formatAddress = register.GetRegFormatAddress(add);
				if (formatAddress > 0)
				{
					add = formatAddress;
				}
				Monitor.Exit(this.registersLock);
				return register.Name + "_" + add.ToString("X4");
			}
			Monitor.Exit(this.registersLock);
			return regType.ToString("G") + "_" + add.ToString("X4");
		}

		/// <summary>
		/// Splits at the last underscore, so names that contain underscores still parse. Returns
		/// true once the hex suffix parses, even if no register name matches and regType stays
		/// None.
		/// </summary>
		public bool Analyse(string name, out RegType regType, out int address)
		{
			regType = RegType.None;
			address = -1;
			if (string.IsNullOrEmpty(name))
			{
				return false;
			}
			if (!name.Contains("_"))
			{
				return false;
			}
			int split = name.LastIndexOf("_");
			string regName = name.Substring(0, split);
			string addressText = name.Substring(split + 1);
			// For example, "M_0205" gives regName "M" and address 0x205 = 517. HexNumber does not
			// accept a "0x" prefix, so such text returns false.
			if (!int.TryParse(addressText, NumberStyles.HexNumber, null, out address))
			{
				return false;
			}
			Monitor.Enter(this.registersLock);
			foreach (KeyValuePair<RegType, Register> keyValuePair in (from a in this.registers
			where a.Value.Name.Equals(regName)
			select a).ToList<KeyValuePair<RegType, Register>>())
			{
				regType = keyValuePair.Key;
			}
			Monitor.Exit(this.registersLock);
			return true;
		}

		public int GetModbusAddress(RegType reg, int offset)
		{
			if (offset < 0)
			{
				return -1;
			}
			Register register = null;
			Monitor.Enter(this.registersLock);
			if (this.registers.ContainsKey(reg))
			{
				register = this.registers[reg];
				Monitor.Exit(this.registersLock);
				// For example, a coil segment with ModbusAddress 0x100 and Start 0 maps offset 5
				// to 0x105 + 1 = 0x106.
				int result = register.GetModbusAddress(offset);
				// Bit (coil) addresses are shifted up by one relative to the segment
				// mapping.
				if (reg < RegType.D)
				{
					result++;
				}
				return result;
			}
			Monitor.Exit(this.registersLock);
			return -1;
		}

		/// <summary>
		/// Same as ReadID, but the two ID bytes are handed back through id only when the read
		/// succeeds.
		/// </summary>
		public ModbusResult ReadUniqueID(ref byte[] id)
		{
			byte[] bytes = new byte[2];
			ModbusResult result;
			if (ModbusResult.Ok == (result = this.communicate.ReadUniqueID(this.StationID, ref bytes)))
			{
				this.UniqueID = this.StationID * 256 + bytes[0];
				id = bytes;
			}
			return result;
		}

		public ModbusResult ReadMacID(ref byte[] mac)
		{
			return this.communicate.ReadMac(this.StationID, ref mac);
		}

		public ModbusResult ReadCoil(int stationID, RegType reg, int offset, ref byte coil)
		{
			return this.communicate.ReadCoil(stationID, offset, ref coil);
		}

		/// <summary>
		/// Reads from offset itself: bit i of coils is coil offset + i. For example, offset 10 and
		/// 5 coils give a read of 5 coils from 10 and a 1-byte buffer.
		/// </summary>
		public ModbusResult ReadCoils(int stationID, RegType reg, int offset, int coilCount, ref byte[] coils)
		{
			byte[] bytes;
			if (coilCount % byte_bits > 0)
			{
				bytes = new byte[coilCount / byte_bits + 1];
			}
			else
			{
				bytes = new byte[coilCount / byte_bits];
			}
			ModbusResult result = this.communicate.ReadCoils(stationID, offset, coilCount, ref bytes);
			if (ModbusResult.Ok == result)
			{
				// coils must be at least as long as the packed reply, or Array.Copy throws.
				Array.Copy(bytes, coils, bytes.Length);
				// The low coilCount % 8 bits of the final byte are written again, one by one. When
				// coilCount is a multiple of 8, the length becomes 0 and this step does nothing.
				BitArray lastBits = new BitArray(new byte[] { bytes[bytes.Length - 1] });
				lastBits.Length = coilCount % byte_bits;
				int lastStart = (bytes.Length - 1) * byte_bits;
				for (int i = 0; i < lastBits.Length; i++)
				{
					BitArrayUtility.Set(ref coils, lastStart + i, lastBits[i]);
				}
			}
			return result;
		}

		/// <summary>
		/// Copies as many bits as both arrays hold, then sets the final partial byte's bits at
		/// (bytes.Length - 1) × 8 + i. For example, 10 coils give 2 bytes, and bits 8 and 9 are set
		/// again. coils must reach that far, or Set throws.
		/// </summary>
		public ModbusResult ReadCoils(int stationID, RegType reg, int offset, int coilCount, ref BitArray coils)
		{
			byte[] bytes;
			if (coilCount % byte_bits > 0)
			{
				bytes = new byte[coilCount / byte_bits + 1];
			}
			else
			{
				bytes = new byte[coilCount / byte_bits];
			}
			ModbusResult result = this.communicate.ReadCoils(stationID, offset, coilCount, ref bytes);
			if (ModbusResult.Ok == result)
			{
				BitArray readBits = new BitArray(bytes);
				for (int j = 0; j < readBits.Length && j < coils.Length; j++)
				{
					coils[j] = readBits[j];
				}
				BitArray lastBits = new BitArray(new byte[] { bytes[bytes.Length - 1] });
				lastBits.Length = coilCount % byte_bits;
				int lastStart = (bytes.Length - 1) * byte_bits;
				for (int i = 0; i < lastBits.Length; i++)
				{
					coils.Set(lastStart + i, lastBits[i]);
				}
			}
			return result;
		}

		public ModbusResult ReadReg(int stationID, RegType reg, int offset, ref uint dwValue)
		{
			// Two words, low word first.
			ushort[] words = new ushort[2];
			ModbusResult result = this.communicate.ReadRegs(stationID, ModbusFuncCode.ReadReg, offset, ref words);
			// dwValue is assigned whatever the result, so callers should check the returned code
			// before using it.
			dwValue = Helper.MakeDWord(words[1], words[0]);
			return result;
		}

		public ModbusResult ReadReg(int stationID, RegType reg, int offset, ref ushort word)
		{
			return this.communicate.ReadReg(stationID, ModbusFuncCode.ReadReg, offset, ref word);
		}

		public ModbusResult ReadRegs(int stationID, RegType reg, int offset, ref ushort[] regBuffer)
		{
			return this.communicate.ReadRegs(stationID, ModbusFuncCode.ReadReg, offset, ref regBuffer);
		}

		/// <summary>
		/// Forwards to the link with the file type cast to int.
		/// </summary>
		public ModbusResult ReadFile(int stationID, MODBUS_FILE_TYPE FileID, ref byte[] FileBuf, ReportProgressDelegate report = null, bool encrypt = true)
		{
			return this.communicate.ReadFile(stationID, (int)FileID, ref FileBuf, report, encrypt, 0);
		}

		/// <summary>
		/// Read-modify-write: the whole aligned byte range is read first, so coils that share the
		/// first or last byte keep their current state when the block is written back.
		/// If that read fails, nothing is written and its result is returned.
		/// </summary>
		public ModbusResult WriteCoils(int stationID, RegType reg, int offset, int coilNum, BitArray coils)
		{
			// Worked example: offset 10 and 5 coils give shift 2 and readCount 7, so one byte is
			// read from coil 8. Bits 2 to 6 of that byte are replaced, and 7 coils are written
			// back from coil 8.
			int shift = offset % byte_bits;
			int readCount = shift + coilNum;
			byte[] bytes;
			if (readCount % byte_bits > 0)
			{
				bytes = new byte[readCount / byte_bits + 1];
			}
			else
			{
				bytes = new byte[readCount / byte_bits];
			}
			ModbusResult result = this.communicate.ReadCoils(stationID, offset - shift, readCount, ref bytes);
			if (ModbusResult.Ok != result)
			{
				return result;
			}
			BitArray bits = new BitArray(bytes);
			for (int i = 0; i < coilNum; i++)
			{
				bits.Set(shift + i, coils[i]);
			}
			// Rounds the bit count up to whole bytes, which matches the length read above.
			byte[] packed = new byte[(bits.Count + byte_bits - 1) / byte_bits];
			bits.CopyTo(packed, 0);
			return this.communicate.WriteCoils(stationID, offset - shift, readCount, packed);
		}

		public ModbusResult WriteCoils(int stationID, RegType reg, int offset, int coilNum, byte[] coils)
		{
			return this.communicate.WriteCoils(stationID, offset, coilNum, coils);
		}

		/// <summary>
		/// Writes one holding register with function code 06.
		/// </summary>
		public ModbusResult WriteReg(int stationID, RegType reg, int offset, ushort regValue)
		{
			return this.communicate.WriteReg(stationID, offset, regValue);
		}

		/// <summary>
		/// A data array whose length differs from regNums gives Err and sends nothing.
		/// </summary>
		public ModbusResult WriteRegs(int stationID, RegType reg, int offset, int regNums, ushort[] regDatas)
		{
			if (regDatas.Length != regNums)
			{
				return ModbusResult.Err;
			}
			return this.communicate.WriteRegs(stationID, offset, regNums, regDatas);
		}

		/// <summary>
		/// The buffer must be exactly CFirmware.GetFileSize(FileNum) words of Helper.word_bytes
		/// each. A null buffer or any other length gives Err, and nothing is sent.
		/// </summary>
		public ModbusResult WriteFile(int stationID, MODBUS_FILE_TYPE FileNum, byte[] FileBuf, ReportProgressDelegate report, bool encrypt = true)
		{
			if (FileBuf == null)
			{
				return ModbusResult.Err;
			}
			if (FileBuf.Length != CFirmware.GetFileSize(FileNum) * Helper.word_bytes)
			{
				return ModbusResult.Err;
			}
			return this.communicate.WriteFile(stationID, (int)FileNum, FileBuf, report, encrypt, 0);
		}

		/// <summary>
		/// Only coil kinds (below D) are read; other kinds leave bits untouched. The read's result
		/// is not checked, and bits gets the buffer's contents either way.
		/// </summary>
		public void AsynReadData(RegType regType, int offset, int count, ref BitArray bits)
		{
			if (regType < RegType.D)
			{
				CoilBuffer coilBuffer = CoilBuffer.Create(count);
				this.ReadCoils(coilBuffer, offset, count);
				coilBuffer.GetValues(0, count, ref bits);
				return;
			}
		}

		/// <summary>
		/// Every word kind is read as holding registers, and
		/// the buffer is copied whatever the result.
		/// </summary>
		public void AsynReadData(RegType regType, int offset, int count, ref ushort[] words)
		{
			if (regType >= RegType.D)
			{
				RegBuffer regBuffer = RegBuffer.Create(count);
				this.ReadRegs(regBuffer, ModbusFuncCode.ReadReg, offset);
				regBuffer.GetValues(0, count, ref words);
				return;
			}
		}

		public ModbusResult SetEncryptKey()
		{
			// The key is the two bytes of the unique ID, written back as the cipher.
			byte[] key = new byte[2];
			ModbusResult result = this.communicate.ReadUniqueID(this.StationID, ref key);
			return result == ModbusResult.Ok ? this.communicate.WriteCipher(this.StationID, key) : result;
		}

		/// <summary>
		/// The two ID bytes are combined in BitConverter's byte order; the value is 0 when the read
		/// fails.
		/// </summary>
		public ushort GetEncryptKey()
		{
			byte[] key = new byte[2];
			ModbusResult modbusResult = this.communicate.ReadUniqueID(this.StationID, ref key);
			ushort result;
			if (modbusResult == ModbusResult.Ok)
			{
				result = BitConverter.ToUInt16(key, 0);
			}
			else
			{
				result = 0;
			}
			return result;
		}

		/// <summary>
		/// None is the starting value, and Run accepts it. Run is set on the first good read;
		/// OffLine after five failed attempts on one item; Stop after a failed write or a cycle
		/// that finds nothing to read. Run refuses to start from Stop or OffLine.
		/// </summary>
		public enum Status : ushort
		{
			None,
			Stop,
			Run,
			OffLine
		}
	}

	/// <summary>
	/// Word cache with one ushort per register. Like CoilBuffer, it needs Create before use.
	/// </summary>
	[Serializable]
	public class RegBuffer : DataBuffer
	{
		public ushort[] dataBuffer;

		public RegBuffer()
		{
		}

		public override int Count
		{
			get
			{
				return this.dataBuffer.Length;
			}
		}

		public static RegBuffer Create(int count)
		{
			RegBuffer regBuffer = new RegBuffer();
			regBuffer.dataBuffer = new ushort[count];
			return regBuffer;
		}

		/// <summary>
		/// For example, offset 2 and count 3 copy buffers[0..2] into dataBuffer[2..4]. buffers must
		/// hold at least count words.
		/// </summary>
		public bool SetValues(int offset, int count, ushort[] buffers)
		{
			if (buffers == null || offset < 0 || count <= 0 || offset + count > this.dataBuffer.Length)
			{
				return false;
			}
			int source = 0;
			for (int i = offset; i < this.dataBuffer.Length; i++)
			{
				this.dataBuffer[i] = buffers[source];
				source++;
				if (source >= count)
				{
					return true;
				}
			}
			return true;
		}

		/// <summary>
		/// An existing array of at least count words is reused, and entries past count keep their
		/// old values. A shorter or null array is replaced.
		/// </summary>
		public bool GetValues(int offset, int count, ref ushort[] buffers)
		{
			if (offset < 0 || count <= 0 || offset + count > this.dataBuffer.Length)
			{
				return false;
			}
			if (buffers == null || buffers.Length < count)
			{
				buffers = new ushort[count];
			}
			for (int i = 0; i < count; i++)
			{
				buffers[i] = this.dataBuffer[offset + i];
			}
			return true;
		}

		/// <summary>
		/// Two bytes per word in BitConverter's byte order, so 3 words give 6 bytes.
		/// </summary>
		public override byte[] toBytes()
		{
			List<byte> list = new List<byte>();
			foreach (ushort value in this.dataBuffer)
			{
				byte[] bytes = BitConverter.GetBytes(value);
				list.AddRange(bytes);
			}
			return list.ToArray();
		}
	}

	/// <summary>
	/// One register kind from the XML file. Its segments map element address ranges onto cache
	/// offsets and Modbus addresses.
	/// </summary>
	public class Register
	{
		private string name;

		private RegType regType;

		private DataType dataType;

		private RegFormat regFormat;

		private RegisterSeg[] regSegs;

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public RegType RegType
		{
			get
			{
				return this.regType;
			}
		}

		public DataType DataType
		{
			get
			{
				return this.dataType;
			}
		}

		public RegFormat RegFormat
		{
			get
			{
				return this.regFormat;
			}
		}

		public RegisterSeg[] RegSegs
		{
			get
			{
				return this.regSegs;
			}
			set
			{
				this.regSegs = value;
			}
		}

		/// <summary>
		/// Returns the first segment whose range [Start, Start + Count) holds the address, or null
		/// when none does.
		/// </summary>
		public RegisterSeg GetRegisterSeg(int address)
		{
			foreach (RegisterSeg registerSeg in this.RegSegs)
			{
				if (address >= registerSeg.Start && address < registerSeg.Start + registerSeg.Count)
				{
					return registerSeg;
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the same formula as GetModbusAddress: ModbusAddress + address - Start, or -1
		/// outside every segment.
		/// </summary>
		public int GetRegFormatAddress(int address)
		{
			foreach (RegisterSeg registerSeg in this.RegSegs)
			{
				if (address >= registerSeg.Start && address < registerSeg.Start + registerSeg.Count)
				{
					return registerSeg.ModbusAddress + address - registerSeg.Start;
				}
			}
			return -1;
		}

		/// <summary>
		/// Index into the register's cache space: the segment's Offset plus the distance from its
		/// Start.
		/// </summary>
		public int GetRegAddressOffset(int address)
		{
			foreach (RegisterSeg registerSeg in this.RegSegs)
			{
				if (address >= registerSeg.Start && address < registerSeg.Start + registerSeg.Count)
				{
					return registerSeg.Offset + address - registerSeg.Start;
				}
			}
			return -1;
		}

		public int GetModbusAddress(int address)
		{
			foreach (RegisterSeg registerSeg in this.RegSegs)
			{
				if (address >= registerSeg.Start && address < registerSeg.Start + registerSeg.Count)
				{
					return registerSeg.ModbusAddress + address - registerSeg.Start;
				}
			}
			return -1;
		}

		/// <summary>
		/// The cache buffer of the segment that holds the element address, with the address's index
		/// in it through offset; null outside every segment.
		/// </summary>
		public CoilBuffer GetCoils(int address, ref int offset)
		{
			RegisterSeg registerSeg = this.GetRegisterSeg(address);
			offset = registerSeg == null ? 0 : address - registerSeg.Start;
			return registerSeg?.Coils;
		}

		public RegBuffer GetRegs(int address, ref int offset)
		{
			RegisterSeg registerSeg = this.GetRegisterSeg(address);
			offset = registerSeg == null ? 0 : address - registerSeg.Start;
			return registerSeg?.Regs;
		}

		/// <summary>
		/// Returns false outside every segment, or when len runs past that segment's buffer; a
		/// range never spans two segments.
		/// </summary>
		public bool GetValues(int address, int len, ref ushort[] values)
		{
			int offset = 0;
			RegBuffer regs = this.GetRegs(address, ref offset);
			return regs != null && regs.GetValues(offset, len, ref values);
		}

		public bool GetValues(int address, int len, ref BitArray coils)
		{
			int offset = 0;
			CoilBuffer buffer = this.GetCoils(address, ref offset);
			return buffer != null && buffer.GetValues(offset, len, ref coils);
		}

		private Register()
		{
		}

		/// <summary>
		/// Each segment gets its cache buffer of the register's data type.
		/// </summary>
		public static Register Create(string name, RegType regType, DataType dataType, RegFormat format, RegisterSeg[] segs)
		{
			// The buffers are created on the passed segments themselves, before the register is
			// built.
			foreach (RegisterSeg registerSeg in segs)
			{
				registerSeg.CreateBuffer(dataType);
			}
			return new Register
			{
				name = name,
				regType = regType,
				dataType = dataType,
				regFormat = format,
				regSegs = segs
			};
		}
	}

	/// <summary>
	/// One polled read. It compares by reference, so removing it from a list needs the same
	/// instance, and ReadParamsBatch compares fields to find repeats.
	/// </summary>
	public class ReadParam
	{
		private ModbusFuncCode funcCode;

		private RegType regType;

		private int offset;

		private int count;

		public static ReadParam Create(ModbusFuncCode funcCode, RegType regType, int offset, int count)
		{
			return new ReadParam
			{
				funcCode = funcCode,
				regType = regType,
				offset = offset,
				count = count
			};
		}

		protected ReadParam()
		{
		}

		public ModbusFuncCode FuncCode
		{
			get
			{
				return this.funcCode;
			}
			set
			{
				this.funcCode = value;
			}
		}

		public RegType RegType
		{
			get
			{
				return this.regType;
			}
			set
			{
				this.regType = value;
			}
		}

		public int Offset
		{
			get
			{
				return this.offset;
			}
			set
			{
				this.offset = value;
			}
		}

		public int Count
		{
			get
			{
				return this.count;
			}
			set
			{
				this.count = value;
			}
		}
	}
}
