using System;
using System.Linq;
using System.Text;

namespace UpdateFirmware
{
    /// <summary>
    /// The text of a unit's OTP memory: ASCII "Key=Value" entries separated by ';'.
    /// </summary>
    class OtpString
    {
        private string text;

        private OtpString(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// Unwritten bytes (0xFF) are dropped. Multiline puts each entry on a line of its own,
        /// otherwise they are joined by "; ". Example: "PCBRev=A;Sources=30" gives
        /// "PCBRev=A\nSources=30".
        /// </summary>
        public static OtpString FromBytes(byte[] bytes, bool multiline)
        {
            var written = Encoding.ASCII.GetString(bytes.Where(b => b != 0xFF).ToArray());
            var entries = written.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Length != 0);

            return new OtpString(string.Join(multiline ? "\n" : "; ", entries));
        }

        public override string ToString()
        {
            return text;
        }
    }
}
