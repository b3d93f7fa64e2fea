namespace Modbus {
    public class Helper {
        /// <summary>
        /// Bits per byte; coil counts convert to byte counts with this, since Modbus packs eight
        /// coils per byte.
        /// </summary>
        public static readonly int byte_bits = 8;
        /// <summary>
        /// Bytes per Modbus register word; register counts double to byte counts.
        /// </summary>
        public static readonly int word_bytes = 2;

        /// <summary>
        /// Modbus sends words high byte first, so the first byte received is the hi argument.
        /// </summary>
        public static ushort MakeWord(byte hi, byte lo) { return 0; }
        public static uint MakeDWord(ushort h, ushort l) { return 0u; }
        /// <summary>
        /// The int and uint overloads of LoWord and HiWord let callers split a 32-bit value into
        /// two register words without a cast.
        /// </summary>
        public static byte LoByte(int value) { return 0; }
        public static ushort LoWord(int value) { return 0; }
        public static ushort LoWord(uint value) { return 0; }
        public static byte HiByte(int value) { return 0; }
        public static ushort HiWord(int value) { return 0; }
        public static ushort HiWord(uint value) { return 0; }
        public static int MakeInt(byte[] buffer, int offset) { return 0; }
        public static string MakeStringOfAscii(byte[] buffer, int offset, int len) { return null; }
        public static string MakeStringOfUnicode(byte[] buffer, int offset, int len) { return null; }
        public static uint MakeUint(byte[] buffer, int offset) { return 0u; }
        public static ushort MakeUShort(byte[] buffer, int offset) { return 0; }
        public static short MakeShort(byte[] buffer, int offset) { return 0; }
        /// <summary>
        /// The writers mirror the Make readers at the same offset, so a value written here reads
        /// back with the matching reader.
        /// </summary>
        public static void toBuffer(byte[] buffer, int offset, ushort v) {}
        public static void toBuffer(byte[] buffer, int offset, int v) {}
        public static void toBuffer(byte[] buffer, int offset, uint v) {}
        public static int Dec2Oct(int v) { return 0; }
        public static int Oct2Dec(int v) { return 0; }
        public static int Dec2Hex(int v) { return 0; }
        public static int Hex2Dec(int v) { return 0; }
        public static float Int2Float(int v) { return 0; }
    }
}
