/*
 * Checks how MotionDevice turns a register map file into register types, names and Modbus
 * addresses. One device loads the sample Registers.xml. Load builds other maps from Block and Seg
 * fragments written to a temporary file, so a test decides exactly which segments exist. Each
 * segment ties a range of register addresses to the Modbus address where it starts. Translation,
 * name formatting and buffered reads are checked across segment bounds and past the end of the
 * map.
 */
using System.Collections;
using System.IO;
using MotionController;
using MotionController.parse;
using Xunit;

namespace Tests
{
    public class RegisterMapTests
    {
        private readonly MotionDevice device = new MotionDevice(FunctionXMLParse.XmlHome + "Registers.xml", true);

        private static MotionDevice Load(string blocks)
        {
            // The file is deleted as soon as the constructor returns, so the whole map must be
            // read during that call.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Registers>" + blocks + "</Registers>");
            var loaded = new MotionDevice(file, true);
            File.Delete(file);
            return loaded;
        }

        private static string Block(string type, string dataType, string segs) =>
            $"<Block><RegType>{type}</RegType><Name>{type}</Name><DataType>{dataType}</DataType><RegFormat>Dec</RegFormat><RegisterSegs>{segs}</RegisterSegs></Block>";

        /// <summary>
        /// Offset repeats the Modbus address in hex. For example, Seg(10, 10, 200) maps D10 to D19
        /// onto 200 to 209 with Offset 0xC8.
        /// </summary>
        private static string Seg(int address, int length, int modbus) =>
            $"<RegisterSeg><Address>{address}</Address><Length>{length}</Length><RegFormatAddress>{modbus}</RegFormatAddress><Offset>0x{modbus:X}</Offset><DataName>d</DataName></RegisterSeg>";

        [Fact]
        public void SampleMapHasEveryRegisterType()
        {
            Assert.Equal(new[] { "M", "S", "T", "C", "Y", "X", "TG", "D", "R", "TN", "CN", "ER" }, device.GetRegNames());
            Assert.Equal(RegType.TN, device.String2Reg("TN"));
            Assert.Equal(RegType.None, device.String2Reg("Q"));
        }

        [Fact]
        public void NamesFormatAndParse()
        {
            // In the sample map a name is the type, an underscore and four hex digits. R 5 shows
            // its offset 0x2005, while R 5000, outside the R segment, shows its own address 5000
            // as 0x1388.
            Assert.Equal("D_001A", device.RegFormatString(RegType.D, 0x1A));
            Assert.Equal("R_2005", device.RegFormatString(RegType.R, 5));
            Assert.Equal("R_1388", device.RegFormatString(RegType.R, 5000));
            RegType type;
            int address;
            Assert.True(device.Analyse("TN_1F", out type, out address));
            Assert.Equal((RegType.TN, 0x1F), (type, address));
            // A prefix that is no register type still parses, returning true with RegType.None and
            // the trailing hex number.
            Assert.True(device.Analyse("A_B_10", out type, out address));
            Assert.Equal((RegType.None, 0x10), (type, address));
            // Analyse returns false when there is no underscore, or when non-hex characters follow
            // it.
            Assert.False(device.Analyse("D1A", out type, out address));
            Assert.False(device.Analyse("D_XZ", out type, out address));
        }

        [Fact]
        public void AddressTranslation()
        {
            Assert.Equal(0x2005, device.Address2Offset(RegType.R, 5));
            Assert.Equal(5, device.Offset2Address(RegType.R, 0x2005));
            // R maps address 0 to offset 0x2000. Address 4096 and offset 0x1FFF both fall outside
            // its segment, so each gives -1.
            Assert.Equal(-1, device.Address2Offset(RegType.R, 4096));
            Assert.Equal(-1, device.Offset2Address(RegType.R, 0x1FFF));
            // In the sample map an M coil's Modbus address is one above its register address,
            // while a D register's equals its address.
            Assert.Equal(6, device.GetModbusAddress(RegType.M, 5));
            Assert.Equal(5, device.GetModbusAddress(RegType.D, 5));
            Assert.Equal(-1, device.GetModbusAddress(RegType.D, 9000));
            Assert.Equal(11, device.IncAdd(RegType.D, 5, 3));

            var split = Load(Block("D", "Reg", Seg(0, 10, 100) + Seg(10, 10, 200)));
            // Address 12 falls in the second segment, two past its start at 10. It therefore maps
            // to 200 + 2 = 202, which is 0xCA.
            Assert.Equal(0xCA, split.Address2Offset(RegType.D, 12));
            Assert.Equal(12, split.Offset2Address(RegType.D, 0xCA));
            Assert.Equal(202, split.GetModbusAddress(RegType.D, 12));
            // A type the map lacks also gives -1.
            Assert.Equal(-1, split.Offset2Address(RegType.R, 0));
        }

        [Fact]
        public void UnknownRegTypeOrAnElementTheSchemaRefusesLoadsAsNoMap()
        {
            Assert.NotNull(Load(Block("D", "Reg", Seg(0, 10, 0))).Regs);
            // An unknown RegType, or an element the schema refuses, leaves Regs null instead of
            // throwing.
            Assert.Null(Load(Block("Q", "Reg", Seg(0, 10, 0))).Regs);
            Assert.Null(Load(Block("D", "Reg", Seg(0, 10, 0)).Replace("</Name>", "</Name><Extra/>")).Regs);
        }

        [Fact]
        public void GetValuesReadsTheSegmentBuffer()
        {
            var split = Load(Block("D", "Reg", Seg(0, 10, 100) + Seg(10, 10, 200)) + Block("M", "Bit", Seg(0, 16, 0)));
            Register d = split.Regs[RegType.D];
            // SetValues indexes within the segment, so indexes 1 to 3 of the second segment are
            // D11 to D13.
            d.RegSegs[1].Regs.SetValues(1, 3, new ushort[] { 7, 8, 9 });
            ushort[] words = null;
            Assert.True(d.GetValues(12, 2, ref words));
            Assert.Equal(new ushort[] { 8, 9 }, words);
            // D18 to D20 run one past the map's last address, D19, and D25 lies beyond it, so both
            // reads return false.
            Assert.False(d.GetValues(18, 3, ref words));
            Assert.False(d.GetValues(25, 1, ref words));

            Register m = split.Regs[RegType.M];
            m.RegSegs[0].Coils.SetValues(4, new BitArray(new[] { true, false, true }));
            BitArray bits = null;
            Assert.True(m.GetValues(4, 3, ref bits));
            Assert.Equal(new[] { true, false, true }, new[] { bits[0], bits[1], bits[2] });
            // M has a single 16-coil segment, so coil 16 lies outside it.
            Assert.False(m.GetValues(16, 1, ref bits));
        }
    }
}
