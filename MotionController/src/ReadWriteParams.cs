/*
 * Describes Modbus transfers: ShiftReadParam pairs a main and a slave ReadParam with a settable
 * ActionFlag, and WriteParam extends ReadParam with the data to send. WriteParam is built only
 * through its static factories, which all go through the private Create to fill the inherited
 * function code, register type, offset and count. A coil write carries only a byte buffer and a
 * register write only a word buffer, so the other buffer property stays null.
 */
namespace MotionController {
    public class ShiftReadParam {
        private ReadParam _regMain;
        private ReadParam _regSlave;

        public ShiftReadParam(ReadParam regMain, ReadParam regSlave) {
            _regMain = regMain;
            _regSlave = regSlave;
        }
        public ReadParam RegMain {
            get { return _regMain; }
        }
        public ReadParam RegSlave {
            get { return _regSlave; }
        }
        /// <summary>
        /// Cleared before each read pass of the monitor.
        /// </summary>
        public bool ActionFlag { get; set; }
    }

    public class WriteParam : ReadParam {
        private byte[] _coilBuffer;
        private ushort[] _wordBuff;

        private WriteParam() {
        }

        /// <summary>
        /// The address argument is stored in the inherited Offset property; the constructor is
        /// private so that every instance comes from one of these factories.
        /// </summary>
        private static WriteParam Create(Modbus.ModbusFuncCode funcCode, RegType regType, int address, int count) {
            var param = new WriteParam();
            param.FuncCode = funcCode;
            param.RegType = regType;
            param.Offset = address;
            param.Count = count;
            return param;
        }

        public static WriteParam CreateCoil(Modbus.ModbusFuncCode funcCode, RegType regType, int address, int count, byte[] coils) {
            var param = WriteParam.Create(funcCode, regType, address, count);
            // Only the coil buffer is set here, so WordBuffer returns null for this instance.
            param._coilBuffer = coils;
            return param;
        }

        public static WriteParam CreateReg(Modbus.ModbusFuncCode funcCode, RegType regType, int address, int count, ushort[] regs) {
            var param = WriteParam.Create(funcCode, regType, address, count);
            param._wordBuff = regs;
            return param;
        }

        /// <summary>
        /// num words of v, low word first (words past the second are 0), written with WriteMulRegs.
        /// </summary>
        public static WriteParam CreateFormatWriteRegs(RegType regType, int address, int num, uint v) {
            // For num=2 and v=0x00012345 the words are {0x2345, 0x0001}; for num=1 only the low
            // word is sent; num=0 throws IndexOutOfRangeException on regs[0].
            ushort[] regs = new ushort[num];
            regs[0] = Modbus.Helper.LoWord(v);
            if (num > 1) {
                regs[1] = Modbus.Helper.HiWord(v);
            }
            return WriteParam.CreateReg(Modbus.ModbusFuncCode.WriteMulRegs, regType, address, num, regs);
        }

        public byte[] CoilBuffer {
            get { return _coilBuffer; }
        }

        public ushort[] WordBuffer {
            get { return _wordBuff; }
        }
    }
}
