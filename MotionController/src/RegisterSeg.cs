/*
 * Describes one contiguous range of device addresses together with its Modbus address, bit width,
 * count and data buffer. One factory aligns the start address by data type, while the other takes
 * decimal texts from the register file and also keeps an offset and a data name. CreateBuffer must
 * run before Coils or Regs return anything; until then both are null. Afterwards only the property
 * matching the buffer type is non-null.
 */
namespace MotionController {
    public class RegisterSeg {
        private int _start = 0;
        private int _modAddr = 0;
        private int _bitLen = 0;
        private int _count = 0;
        private DataBuffer _buffer = null;
        private int _offset = 0;
        private string _dataName = null;

        public static RegisterSeg Create(DataType dataType, int start, int modAddress, int count, int bitLen) {
            switch (dataType)
            {
                case DataType.Bit: break;
                default:
                    {
                        if (bitLen == 16) {
                            // Start is rounded up to a multiple of two for 16-bit data (5 becomes
                            // 6) and otherwise to a multiple of four (5 becomes 8); bit data keeps
                            // its start unchanged.
                            start = (start + 1) / 2 * 2;
                        }
                        else {
                            start = (start + 3) / 4 * 4;
                        }
                        break;
                    }
            }
            return new RegisterSeg { _start = start, _modAddr = modAddress, _count = count, _bitLen = bitLen };
        }

        /// <summary>
        /// From the register file: the texts parse as decimal, offset is already parsed.
        /// </summary>
        public static RegisterSeg Create(string address, string length, string regFormatAddress, int offset, string dataName) {
            // int.Parse throws on null or non-numeric text; on this path BitLen stays 0.
            return new RegisterSeg { _start = int.Parse(address), _count = int.Parse(length), _modAddr = int.Parse(regFormatAddress), _offset = offset, _dataName = dataName };
        }

        public void CreateBuffer(DataType dataType) {
            // The buffer holds Count elements, coils for bit data and registers for anything else.
            _buffer = dataType == DataType.Bit ? (DataBuffer)CoilBuffer.Create(_count) : RegBuffer.Create(_count);
        }

        public int Offset {
            get { return _offset; }
        }

        public string DataName {
            get { return _dataName; }
        }

        public int Start {
            get { return _start; }
        }

        public int ModbusAddress {
            get { return _modAddr; }
        }

        public int BitLen {
            get { return _bitLen; }
        }

        public int Count {
            get { return _count; }
        }

        public CoilBuffer Coils {
            get { return _buffer as CoilBuffer; }
        }

        public RegBuffer Regs {
            get { return _buffer as RegBuffer; }
        }

        public bool IsValidAddress(int address) {
            // The range is half-open: Start=6 and Count=4 accept addresses 6 through 9 but not 10.
            return address >= _start && address < _start + _count;
        }
    }
}
