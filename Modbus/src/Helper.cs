/*
 * Converts between integers and big-endian byte buffers, where the high byte and the high word
 * come first. It also converts between a number and its digits read in another radix. The byte and
 * word splitters and the toBuffer overloads build on one another, so a 32-bit write ends up as two
 * 16-bit writes of two bytes each.
 */
namespace Modbus {
    public class Helper {
        public static readonly int byte_bits = 8;
        public static readonly int word_bytes = 2;

        public static ushort MakeWord(byte hi, byte lo) { return (ushort)(hi << 8 | lo); }
        public static uint MakeDWord(ushort h, ushort l) { return (uint)h << 16 | l; }
        public static byte LoByte(int value) { return (byte)value; }
        public static ushort LoWord(int value) { return (ushort)value; }
        public static ushort LoWord(uint value) { return (ushort)value; }
        public static byte HiByte(int value) { return (byte)(value >> 8); }
        public static ushort HiWord(int value) { return (ushort)(value >> 16); }
        public static ushort HiWord(uint value) { return (ushort)(value >> 16); }
        public static int MakeInt(byte[] buffer, int offset) { return (int)MakeUint(buffer, offset); }
        public static string MakeStringOfAscii(byte[] buffer, int offset, int len) { return System.Text.Encoding.ASCII.GetString(buffer, offset, len); }
        public static string MakeStringOfUnicode(byte[] buffer, int offset, int len) { return System.Text.Encoding.BigEndianUnicode.GetString(buffer, offset, len); }
        /// <summary>
        /// Reads four bytes as one value, high word first: bytes 12 34 56 78 give 0x12345678.
        /// </summary>
        public static uint MakeUint(byte[] buffer, int offset) { return MakeDWord(MakeUShort(buffer, offset), MakeUShort(buffer, offset + word_bytes)); }
        public static ushort MakeUShort(byte[] buffer, int offset) { return MakeWord(buffer[offset], buffer[offset + 1]); }
        public static short MakeShort(byte[] buffer, int offset) { return (short)MakeUShort(buffer, offset); }
        public static void toBuffer(byte[] buffer, int offset, ushort v) { buffer[offset] = HiByte(v); buffer[offset + 1] = LoByte(v); }
        /// <summary>
        /// The cast keeps the bit pattern, so a negative int is written in two's complement: -1
        /// gives FF FF FF FF.
        /// </summary>
        public static void toBuffer(byte[] buffer, int offset, int v) { toBuffer(buffer, offset, (uint)v); }
        public static void toBuffer(byte[] buffer, int offset, uint v) { toBuffer(buffer, offset, HiWord(v)); toBuffer(buffer, offset + word_bytes, LoWord(v)); }
        public static int Dec2Oct(int v) { return ToDigits(v, 8); }
        public static int Oct2Dec(int v) { return FromDigits(v, 8); }
        public static int Dec2Hex(int v) { return ToDigits(v, 16); }
        public static int Hex2Dec(int v) { return FromDigits(v, 16); }
        /// <summary>
        /// Reinterprets the 32 bits of v as an IEEE 754 single, with no numeric conversion.
        /// </summary>
        public static float Int2Float(int v) { return System.BitConverter.Int32BitsToSingle(v); }

        /// <summary>
        /// Writes v in radix and reads those digits as a decimal number; FromDigits is the inverse.
        /// </summary>
        private static int ToDigits(int v, int radix) {
            int result = 0;
            // For v at 0 or below the loop does not run, and 0 comes back. Dec2Oct(8): 8 % 8 = 0
            // at scale 1, then 1 % 8 = 1 at scale 10, giving 10.
            for (int scale = 1; v > 0; v /= radix, scale *= 10) {
                result += v % radix * scale;
            }
            return result;
        }

        private static int FromDigits(int v, int radix) {
            int result = 0;
            // Each decimal digit of v is taken as a digit in radix: Oct2Dec(10) gives 0 * 1 + 1 *
            // 8 = 8.
            for (int scale = 1; v > 0; v /= 10, scale *= radix) {
                result += v % 10 * scale;
            }
            return result;
        }
    }
}
