using Modbus;

namespace MotionController
{
	/// <summary>
	/// The status delegates, the port opening and the reads into buffers of MotionDevice.
	/// </summary>
	public partial class MotionDevice
	{
		public delegate void StatusDelegate(MotionDevice.Status status);

		public delegate void ReportMessageEvent(MotionDevice.Status status);

		/// <summary>
		/// Station * 256 + the first byte of the unique ID, set by ReadID.
		/// </summary>
		public int UniqueID { get; private set; }

		partial void OnPortOpened();

		partial void StartMotionCore();

		/// <summary>
		/// Opens the port of ModbusIns with CommuPortParam: the serial line of ModbusRTU, or the
		/// NetPort of ModbusTCP.
		/// </summary>
		private bool OpenCommuPort()
		{
			if (this.communicate is ModbusRTU)
			{
				return (this.communicate as ModbusRTU).Serial.Open(this.CommuPortParam.SerialPortParam);
			}
			NetPort port = (this.communicate as ModbusTCP).Port as NetPort;
			port.NetParam = this.CommuPortParam.NetPortParam;
			return port.ReOpen();
		}

		private ModbusResult ReadCoils(CoilBuffer buffer, int offset, int count)
		{
			byte[] coils = new byte[(count + byte_bits - 1) / byte_bits];
			ModbusResult result = this.communicate.ReadCoils(this.StationID, offset, count, ref coils);
			buffer.SetValues(0, count, coils);
			return result;
		}

		private ModbusResult ReadRegs(RegBuffer buffer, ModbusFuncCode funcCode, int offset)
		{
			return this.communicate.ReadRegs(this.StationID, funcCode, offset, ref buffer.dataBuffer);
		}

		/// <summary>
		/// Puts a good read of the monitor into the register cache, at the element address of its
		/// offset.
		/// </summary>
		private void CacheValues(ReadParam param, DataBuffer values)
		{
			Register register;
			if (this.registers == null || !this.registers.TryGetValue(param.RegType, out register))
			{
				return;
			}
			int address = this.Offset2Address(param.RegType, param.Offset);
			int index = 0;
			if (values is CoilBuffer)
			{
				register.GetCoils(address, ref index)?.SetValues(index, (values as CoilBuffer).dataBuffer);
			}
			else
			{
				register.GetRegs(address, ref index)?.SetValues(index, values.Count, (values as RegBuffer).dataBuffer);
			}
		}
	}
}
