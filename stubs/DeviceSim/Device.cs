// Stand-in for the motion controller (the device itself): coils, registers, files by number, a
// unique ID, a MAC, an OEM, the last cipher and login credentials, answering the library's
// function codes with its own framing code. It references neither library project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceSim
{
    public partial class Device : IDisposable
    {
        public const int CoilCount = 0x3000;
        public const int RegCount = 0x3800;

        public readonly byte[] Coils = new byte[CoilCount];
        public readonly ushort[] Regs = new ushort[RegCount];
        public readonly Dictionary<int, byte[]> Files = new Dictionary<int, byte[]>();
        public byte[] UniqueId = { 0x5A, 0x13, 0x07, 0x21, 0x66, 0x09, 0x42, 0x88 };
        public byte[] Mac = { 0x02, 0x00, 0x5E, 0x10, 0x20, 0x30 };
        public string Oem = "";
        public byte[] Cipher = new byte[0];
        public int Station = 1;
        public int Key;
        public string User = "admin";
        public string Password = "admin";

        private readonly object sync = new object();

        [DllImport("encryption.dll")]
        private static extern void encode(byte[] before, byte[] after, int len, int key);

        [DllImport("encryption.dll")]
        private static extern void decode(byte[] before, byte[] after, int len, int key);

        /// <summary>
        /// The reply PDU for a request PDU to station, or null where the device keeps silent
        /// (another station; station 0 is answered for a login only).
        /// </summary>
        public byte[] Process(int station, byte[] pdu)
        {
            if (pdu.Length == 0 || station != Station && !(station == 0 && pdu[0] == 0x44))
            {
                return null;
            }
            lock (sync)
            {
                try
                {
                    return Handle(pdu);
                }
                catch (IndexOutOfRangeException)
                {
                    return Error(pdu[0], 3);
                }
                catch (ArgumentException)
                {
                    return Error(pdu[0], 3);
                }
            }
        }

        private static int Word(byte[] b, int i) => b[i] << 8 | b[i + 1];

        private static byte[] Error(int code, int reason) => new[] { (byte)(code | 0x80), (byte)reason };

        private static byte[] Reply(int code, IEnumerable<byte> data) => new[] { (byte)code }.Concat(data).ToArray();

        private static IEnumerable<byte> Bytes(int word) => new[] { (byte)(word >> 8), (byte)word };

        private byte[] Handle(byte[] pdu)
        {
            int code = pdu[0];
            int address = pdu.Length >= 3 ? Word(pdu, 1) : 0;
            int count = pdu.Length >= 5 ? Word(pdu, 3) : 0;
            switch (code)
            {
                case 0x01:
                    if (count < 1 || count > 2000) return Error(code, 3);
                    if (address + count > CoilCount) return Error(code, 2);
                    byte[] packed = new byte[(count + 7) / 8];
                    for (int i = 0; i < count; i++) packed[i / 8] |= (byte)(Coils[address + i] << (i % 8));
                    return Reply(code, new[] { (byte)packed.Length }.Concat(packed));
                case 0x03:
                case 0x04:
                    if (count < 1 || count > 125) return Error(code, 3);
                    if (address + count > RegCount) return Error(code, 2);
                    return Reply(code, new[] { (byte)(count * 2) }.Concat(Regs.Skip(address).Take(count).SelectMany(r => Bytes(r))));
                case 0x05:
                    if (count != 0xFF00 && count != 0) return Error(code, 3);
                    if (address >= CoilCount) return Error(code, 2);
                    Coils[address] = (byte)(count != 0 ? 1 : 0);
                    return pdu.Take(5).ToArray();
                case 0x06:
                    if (address >= RegCount) return Error(code, 2);
                    Regs[address] = (ushort)count;
                    return pdu.Take(5).ToArray();
                case 0x0F:
                    if (count < 1 || count > 1968 || pdu[5] != (count + 7) / 8) return Error(code, 3);
                    if (address + count > CoilCount) return Error(code, 2);
                    for (int i = 0; i < count; i++) Coils[address + i] = (byte)(pdu[6 + i / 8] >> (i % 8) & 1);
                    return pdu.Take(5).ToArray();
                case 0x10:
                    if (count < 1 || count > 123 || pdu[5] != count * 2) return Error(code, 3);
                    if (address + count > RegCount) return Error(code, 2);
                    for (int i = 0; i < count; i++) Regs[address + i] = (ushort)Word(pdu, 6 + i * 2);
                    return pdu.Take(5).ToArray();
                case 0x11:
                case 0x2B:
                    // Report Slave ID (0x11) and Encapsulated Interface Transport (0x2B) get back
                    // only their function code here, without the byte count, identification and
                    // other data fields that the Modbus standard puts in those replies.
                    return new[] { (byte)code };
                case 0x14:
                    return ReadFile(pdu);
                case 0x15:
                    return WriteFile(pdu);
                case 0x41:
                    return GroupRead(pdu);
                case 0x42:
                    return pdu[1] > UniqueId.Length ? Error(code, 3) : Reply(code, new[] { pdu[1] }.Concat(UniqueId.Take(pdu[1])));
                case 0x45:
                    return pdu[1] > Mac.Length ? Error(code, 3) : Reply(code, new[] { pdu[1] }.Concat(Mac.Take(pdu[1])));
                case 0x43:
                    Cipher = pdu.Skip(2).Take(pdu[1]).ToArray();
                    return new[] { (byte)code };
                case 0x50:
                    if (pdu[1] > 8) return Error(code, 3);
                    Oem = Encoding.ASCII.GetString(pdu, 2, pdu[1]);
                    return new[] { (byte)code };
                case 0x44:
                    int userLen = pdu[7];
                    string user = Encoding.ASCII.GetString(pdu, 8, userLen);
                    string password = Encoding.ASCII.GetString(pdu, 9 + userLen, pdu[8 + userLen]);
                    bool accepted = pdu.Skip(1).Take(6).SequenceEqual(Mac) && user == User && password == Password;
                    return accepted ? new[] { (byte)code } : Error(code, 1);
                default:
                    return Error(code, 1);
            }
        }

        // [41][n][n items of (code, address)] -> [41][count][coil: 1 byte, 03: 2 bytes, 64: 4 bytes]
        private byte[] GroupRead(byte[] pdu)
        {
            var data = new List<byte>();
            for (int i = 0; i < pdu[1]; i++)
            {
                int code = pdu[2 + i * 3], address = Word(pdu, 3 + i * 3);
                if (code == 0x01 && address < CoilCount) data.Add(Coils[address]);
                else if (code == 0x03 && address < RegCount) data.AddRange(Bytes(Regs[address]));
                else if (code == 0x64 && address + 1 < RegCount) data.AddRange(Bytes(Regs[address + 1]).Concat(Bytes(Regs[address])));
                else return Error(0x41, 2);
            }
            return Reply(0x41, new[] { (byte)data.Count }.Concat(data));
        }

        // [14][7][6][file][record][words] -> [14][n + 2][n + 1][6][n bytes encoded with Key]
        private byte[] ReadFile(byte[] pdu)
        {
            int start = Word(pdu, 5) * 2, len = Word(pdu, 7) * 2;
            byte[] file;
            if (pdu[1] != 7 || pdu[2] != 6) return Error(0x14, 3);
            if (!Files.TryGetValue(Word(pdu, 3), out file) || start + len > file.Length + 1) return Error(0x14, 2);
            byte[] data = new byte[len];
            Array.Copy(file, start, data, 0, Math.Min(len, file.Length - start));
            // Plain Modbus Read File Record returns the record words as stored, while here they
            // first pass through encode with Key, and the write path at 507 runs decode on
            // incoming records in the same way.
            encode(data, data, len, Key);
            return Reply(0x14, new[] { (byte)(len + 2), (byte)(len + 1), (byte)6 }.Concat(data));
        }

        // [15][n + 7][6][file][record][words][n bytes encoded with Key] -> the same back
        private byte[] WriteFile(byte[] pdu)
        {
            int number = Word(pdu, 3), start = Word(pdu, 5) * 2, len = Word(pdu, 7) * 2;
            if (pdu[1] != len + 7 || pdu[2] != 6 || number == 0) return Error(0x15, 3);
            byte[] data = pdu.Skip(9).Take(len).ToArray();
            decode(data, data, len, Key);
            byte[] file;
            Files.TryGetValue(number, out file);
            file = file ?? new byte[0];
            if (file.Length < start + len) Array.Resize(ref file, start + len);
            data.CopyTo(file, start);
            Files[number] = file;
            return pdu.Take(9 + len).ToArray();
        }
    }
}
