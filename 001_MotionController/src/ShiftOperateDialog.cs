namespace MotionController {
    /// <summary>
    /// Pairs the main and slave read requests. Both references are kept exactly as passed in.
    /// </summary>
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
    }

    public class WriteParam : ReadParam {
        private byte[] _coilBuffer;
        private ushort[] _wordBuff;

        /// <summary>
        /// The private constructor forces creation through CreateCoil or CreateReg. As a result,
        /// only one of the two data buffers is ever set, and the other stays null.
        /// </summary>
        private WriteParam() {
        }

        private static WriteParam Create(Modbus.ModbusFuncCode funCode, RegType regType, int address, int count) {
            var param = new WriteParam();
            param.FuncCode = funCode;
            param.RegType = regType;
            param.Address = address;
            param.Count = count;
            return param;
        }

        /// <summary>
        /// Count is stored as given and is not checked against the length of coils.
        /// </summary>
        public static WriteParam CreateCoil(Modbus.ModbusFuncCode funcCode, RegType regType, int address, int count, byte[] coils) {
            var param = WriteParam.Create(funcCode, regType, address, count);
            param._coilBuffer = coils;
            return param;
        }

        public static WriteParam CreateReg(Modbus.ModbusFuncCode funcCode, RegType regType, int address, int count, ushort[] regs) {
            var param = WriteParam.Create(funcCode, regType, address, count);
            param._wordBuff = regs;
            return param;
        }

        public byte[] CoilBuffer {
            get { return _coilBuffer; }
        }

        public ushort[] WordBuffer {
            get { return _wordBuff; }
        }
    }
}
