/*
 * Checks that HEX firmware files are converted into DFU files and bundled into packages, with each
 * test in its own temporary folder. Tests write HEX lines with Hex, load the folder through
 * AirBarFirmware, and compare the extracted bytes with a layout rebuilt by hand, or with nothing
 * when the HEX is malformed. The package test runs the program's entry point with "-package"
 * instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UpdateFirmware;
using Xunit;

namespace UpdateFirmware.Tests
{
    public class HexTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hex_" + Guid.NewGuid().ToString("N"));

        public HexTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Appends the checksum that makes the record's bytes sum to 0.
        /// </summary>
        private static string Record(string hex)
        {
            // For "020000040800" the bytes sum to 0x0E, so the checksum is (-0x0E) & 0xFF = 0xF2.
            var sum = Enumerable.Range(0, hex.Length / 2).Sum(i => Convert.ToByte(hex.Substring(2 * i, 2), 16));
            return string.Format(":{0}{1:X2}", hex, (-sum) & 0xFF);
        }

        /// <summary>
        /// 4 bytes at 0x08000000 (linear base 0x0800), 2 more right after them, a start address
        /// record, and 2 bytes at 0x00010000 (segment base 0x1000).
        /// </summary>
        private static readonly string[] TwoSegments =
        {
            Record("020000040800"), Record("0400000001020304"), Record("020004000506"), Record("0400000508000101"),
            Record("020000021000"), Record("020000000708"), Record("00000001"),
        };

        private string Hex(string name, params string[] lines)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void AHexFileIsListedAndConvertedToADfuSeFile()
        {
            Hex("Aldatro_AirBar_15.6-A-1.3.0.hex", TwoSegments);

            // The assertions below expect loading to convert the one .hex file and leave a .dfu
            // beside it that holds the same bytes extraction returns.
            var firmwares = AirBarFirmware.Load(folder, true);
            byte[] bytes;
            using (var binary = firmwares[0].Extract())
            {
                Assert.True(binary.TryGetBytes(AirBarHardware.Empty, out bytes));
            }

            Assert.Equal(1, firmwares.Length);
            Assert.Equal("Hex: AirBar 15.6 (A) - Version: 1.3.0", firmwares[0].ToString());
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "Aldatro_AirBar_15.6-A-1.3.0.dfu")), bytes);

            var expected = new MemoryStream();
            var writer = new BinaryWriter(expected);
            writer.Write(Encoding.ASCII.GetBytes("DfuSe"));
            writer.Write((byte)1);
            // The image size leaves out the 16-byte suffix, which is the 12 bytes written last
            // plus the 4-byte CRC.
            writer.Write((uint)(bytes.Length - 16));
            writer.Write((byte)1);
            writer.Write(Encoding.ASCII.GetBytes("Target"));
            writer.Write((byte)0);
            writer.Write((uint)1);
            writer.Write(Encoding.ASCII.GetBytes("ST...".PadRight(255, '\0')));
            // Two 8-byte element headers plus 6 and 2 data bytes give a target size of 24.
            writer.Write((uint)(8 + 6 + 8 + 2));
            writer.Write((uint)2);
            // The records at 0x08000000 and 0x08000004 are contiguous, so they form one 6-byte
            // element, and the start address record adds none.
            writer.Write(0x08000000u);
            writer.Write(6u);
            writer.Write(new byte[] { 1, 2, 3, 4, 5, 6 });
            // Segment base 0x1000 shifted left by 4 bits gives 0x00010000.
            writer.Write(0x00010000u);
            writer.Write(2u);
            writer.Write(new byte[] { 7, 8 });
            writer.Write(new byte[] { 0xFF, 0xFF, 0x11, 0xDF, 0x83, 0x04, 0x1A, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 });
            writer.Flush();
            Assert.Equal(expected.ToArray(), bytes.Take(bytes.Length - 4));

            // The suffix CRC is the CRC-32 of everything before it, not inverted at the end.
            var crc = 0xFFFFFFFFu;
            // Reflected CRC-32 with polynomial 0xEDB88320, taken one bit at a time from the low
            // bit.
            foreach (var b in bytes.Take(bytes.Length - 4))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            Assert.Equal(crc, BitConverter.ToUInt32(bytes, bytes.Length - 4));
        }

        /// <summary>
        /// The first case carries F3 where F2 is right, while the second has a correct checksum, so
        /// only its record type 06 is at fault.
        /// </summary>
        [Theory]
        [InlineData(":0400000001020304F3", "bad checksum")]
        [InlineData(":0400000601020304EC", "unknown record type")]
        [InlineData("0400000001020304F2", "no colon")]
        [InlineData(":040000000102", "short record")]
        [InlineData("", "no end-of-file record")]
        public void ABadHexFileGivesNoDfuAndNoBytes(string line, string fault)
        {
            // An empty line stands for one valid data record with no end-of-file record; the other
            // cases put the bad line before a valid end-of-file record.
            var lines = line.Length == 0 ? new[] { Record("0400000001020304") } : new[] { line, Record("00000001") };
            Hex("Aldatro_AirBar_15.6-A-1.3.0.hex", lines);

            byte[] bytes;
            using (var binary = AirBarFirmware.Load(folder, true)[0].Extract())
            {
                binary.TryGetBytes(AirBarHardware.Empty, out bytes);
            }

            // A bad file must give empty bytes and leave no .dfu behind.
            Assert.True(bytes.Length == 0, fault);
            Assert.False(File.Exists(Path.Combine(folder, "Aldatro_AirBar_15.6-A-1.3.0.dfu")), fault);
        }

        [Fact]
        public void PackageStartWritesOnePackagePerVersion()
        {
            var files = Path.Combine(folder, "files");
            Directory.CreateDirectory(files);
            var basePath = Hex(Path.Combine("files", "nbf.hex"), TwoSegments);
            Hex(Path.Combine("files", "Aldatro_AirBar_15.6-A-1.3.0.hex"), TwoSegments);
            // Single-byte DFU files for hardware B at 1.3.0 and 1.4.0 make two versions, hence two
            // packages.
            File.WriteAllBytes(Path.Combine(files, "Aldatro_AirBar_17.3-B-1.3.0.dfu"), new byte[] { 17 });
            File.WriteAllBytes(Path.Combine(files, "Aldatro_AirBar_17.3-B-1.4.0.dfu"), new byte[] { 18 });
            var mapPath = Path.Combine(folder, "nbf_map.txt");
            // Its third and fourth columns match the component lists passed to ToHardware below.
            File.WriteAllText(mapPath, "A\tAldatro AirBar 15.6\t3;7\t1;2\t30\t31\n");

            // The arguments are the output folder, the map, the base image and the firmware
            // folder.
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-package", folder, mapPath, basePath, files } });

            Assert.Equal(new[] { "1.3.0.nfp", "1.4.0.nfp" }, Directory.GetFiles(folder, "*.nfp").Select(Path.GetFileName).OrderBy(n => n));
            var package = AirBarFirmware.Load(Path.Combine(folder, "1.3.0.nfp"), false)[0];
            try
            {
                using (var binary = package.Extract())
                {
                    Assert.Equal(new[] { "\"Aldatro AirBar 15.6\" - \"A\"", "\"Aldatro AirBar 17.3\" - \"B\"" }, binary.GetSupportedHardwares().Select(h => h.ToString()));
                    // The base image in HEX form is expected to be converted to a .dfu beside it.
                    Assert.Equal(File.ReadAllBytes(Path.ChangeExtension(basePath, "dfu")), binary.GetBaseBytes());
                    Assert.Equal(new AirBarHardware("Aldatro AirBar 15.6", "A"), binary.ToHardware("A", new AirBarDevice.ComponentInfo(new[] { 3, 7 }, new int[0]), new AirBarDevice.ComponentInfo(new[] { 1, 2 }, new int[0])));
                }
            }
            finally
            {
                package.Dispose();
                AirBarFirmware.Clean();
            }
        }
    }
}
