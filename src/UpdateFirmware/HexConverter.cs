using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UpdateFirmware
{
    /// <summary>
    /// Converts an Intel HEX file into a DfuSe file (ST's UM0391 layout): the "DfuSe" prefix, one
    /// target with one element per contiguous run of data, and the 16-byte DFU suffix.
    /// </summary>
    static class HexConverter
    {
        private const string TargetName = "ST...";
        private const ushort DeviceVersion = 0xFFFF;
        private const ushort ProductId = 0xDF11;
        private const ushort VendorId = 0x0483;
        private const ushort DfuVersion = 0x011A;

        private static uint[] crcTable;

        /// <summary>
        /// Writes the DfuSe file at the hex path with the "dfu" extension. Any error, such as a
        /// bad checksum, an unknown record type or a missing end-of-file record, gives false and
        /// writes no file.
        /// </summary>
        public static bool TryToDfu(string hexPath, out string dfuPath)
        {
            dfuPath = null;

            try
            {
                var bytes = ToDfu(ReadHex(hexPath));
                var path = Path.ChangeExtension(hexPath, "dfu");

                File.WriteAllBytes(path, bytes);
                dfuPath = path;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Record types 00 (data), 01 (end of file), 02 (segment base) and 04 (linear base) are
        /// used; 03 and 05 (start addresses) are ignored. Data that continues the previous run
        /// joins its element.
        /// </summary>
        private static List<Element> ReadHex(string path)
        {
            var elements = new List<Element>();
            uint baseAddress = 0;

            foreach (var line in File.ReadLines(path))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                var record = ParseRecord(line.Trim());
                var address = baseAddress + (uint)((record[1] << 8) | record[2]);

                switch (record[3])
                {
                    case 0x00:
                        if (elements.Count == 0 || elements[elements.Count - 1].End != address)
                        {
                            elements.Add(new Element(address));
                        }
                        elements[elements.Count - 1].Data.Write(record, 4, record[0]);
                        break;
                    case 0x01:
                        if (elements.Count == 0)
                        {
                            throw new InvalidDataException("The hex file holds no data.");
                        }
                        return elements;
                    case 0x02:
                        baseAddress = ToBaseAddress(record) << 4;
                        break;
                    case 0x04:
                        baseAddress = ToBaseAddress(record) << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        break;
                    default:
                        throw new InvalidDataException(string.Format("Unknown record type {0:X2}.", record[3]));
                }
            }

            throw new InvalidDataException("The hex file has no end-of-file record.");
        }

        /// <summary>
        /// A record is ":" and hex digit pairs: count, address (2), type, data (count) and a
        /// checksum that makes the sum of all bytes 0 modulo 256.
        /// </summary>
        private static byte[] ParseRecord(string line)
        {
            if (line[0] != ':' || line.Length % 2 != 1)
            {
                throw new InvalidDataException("Not a hex record.");
            }

            var record = new byte[line.Length / 2];
            var sum = 0;

            for (int i = 0; i < record.Length; i++)
            {
                record[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                sum += record[i];
            }

            if (record.Length < 5 || record.Length != record[0] + 5 || (sum & 0xFF) != 0)
            {
                throw new InvalidDataException("Bad record length or checksum.");
            }

            return record;
        }

        private static uint ToBaseAddress(byte[] record)
        {
            if (record[0] != 2)
            {
                throw new InvalidDataException("Bad address record.");
            }

            return (uint)((record[4] << 8) | record[5]);
        }

        private static byte[] ToDfu(List<Element> elements)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                var targetSize = 0;

                foreach (var element in elements)
                {
                    targetSize += 8 + (int)element.Data.Length;
                }

                // Prefix: signature, version, image size (prefix and targets), number of targets.
                writer.Write(Encoding.ASCII.GetBytes("DfuSe"));
                writer.Write((byte)1);
                writer.Write((uint)(11 + 274 + targetSize));
                writer.Write((byte)1);

                // Target prefix: signature, alternate setting, named, name, size, elements.
                writer.Write(Encoding.ASCII.GetBytes("Target"));
                writer.Write((byte)0);
                writer.Write((uint)1);
                writer.Write(Encoding.ASCII.GetBytes(TargetName.PadRight(255, '\0')));
                writer.Write((uint)targetSize);
                writer.Write((uint)elements.Count);

                foreach (var element in elements)
                {
                    writer.Write(element.Address);
                    writer.Write((uint)element.Data.Length);
                    writer.Write(element.Data.ToArray());
                }

                // Suffix: device, product, vendor, DFU version, "UFD", length, CRC.
                writer.Write(DeviceVersion);
                writer.Write(ProductId);
                writer.Write(VendorId);
                writer.Write(DfuVersion);
                writer.Write(Encoding.ASCII.GetBytes("UFD"));
                writer.Write((byte)16);
                writer.Flush();
                writer.Write(Crc(stream.ToArray()));

                return stream.ToArray();
            }
        }

        /// <summary>
        /// The DFU suffix's CRC-32: the reflected polynomial 0xEDB88320 from 0xFFFFFFFF, with no
        /// final inversion.
        /// </summary>
        private static uint Crc(byte[] bytes)
        {
            if (crcTable == null)
            {
                var table = new uint[256];

                for (uint n = 0; n < 256; n++)
                {
                    var c = n;

                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    }

                    table[n] = c;
                }

                crcTable = table;
            }

            var crc = 0xFFFFFFFF;

            foreach (var b in bytes)
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            return crc;
        }

        // Element

        private sealed class Element
        {
            public Element(uint address)
            {
                Address = address;
                Data = new MemoryStream();
            }

            public uint Address { get; private set; }
            public MemoryStream Data { get; private set; }

            public uint End
            {
                get { return Address + (uint)Data.Length; }
            }
        }
    }
}
