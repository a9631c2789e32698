// STAND-IN for the zForce device library (see Device.cs): a unit's one-time programmable memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zForce
{
    public interface IOtpMemoryField
    {
        string Value { get; }
    }

    public interface IOtpMemoryFields
    {
        bool TryFind(string id, out IOtpMemoryField field);
    }

    /// <summary>
    /// The area holds ASCII "Key=Value" entries separated by ';'. Unwritten bytes are 0xFF.
    /// </summary>
    public class OtpMemory
    {
        public OtpMemory(byte[] bytes)
        {
            Bytes = bytes;
            Fields = new OtpMemoryFields(bytes);
        }

        public byte[] Bytes { get; private set; }
        public IOtpMemoryFields Fields { get; private set; }

        private sealed class OtpMemoryField : IOtpMemoryField
        {
            public OtpMemoryField(string value)
            {
                Value = value;
            }

            public string Value { get; private set; }
        }

        private sealed class OtpMemoryFields : IOtpMemoryFields
        {
            private readonly Dictionary<string, IOtpMemoryField> fields = new Dictionary<string, IOtpMemoryField>(StringComparer.OrdinalIgnoreCase);

            public OtpMemoryFields(byte[] bytes)
            {
                var text = Encoding.ASCII.GetString(bytes.Where(b => b != 0xFF).ToArray());

                foreach (var entry in text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var index = entry.IndexOf('=');

                    if (index > 0)
                    {
                        fields[entry.Substring(0, index).Trim()] = new OtpMemoryField(entry.Substring(index + 1).Trim());
                    }
                }
            }

            public bool TryFind(string id, out IOtpMemoryField field)
            {
                return fields.TryGetValue(id, out field);
            }
        }
    }
}
