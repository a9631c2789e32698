// STAND-IN: this is not the zForce device library, which can't be had here. It is a plain
// replacement that lets UpdateFirmware run without AirBar units on USB. It simulates the units
// described by the *.txt files in the folder that the environment variable ZFORCE_DEVICES names:
// one file a unit, its serial number the file name, with Key=Value lines (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace zForce
{
    public enum BusState
    {
        Operational,
        NotFound,
        NotOperational
    }

    public class Device
    {
        private const string FolderVariable = "ZFORCE_DEVICES";
        private const int OtpSize = 256;
        private const int BlockSize = 256;

        private static readonly object sync = new object();
        private static EventHandler devicesChanged;
        private static FileSystemWatcher watcher;

        private readonly string path;
        private readonly Dictionary<string, string> values;

        private Device(string path)
        {
            this.path = path;
            values = Read(path);
        }

        /// <summary>
        /// Raised when a unit file is added, removed or changed in the folder. A new subscriber
        /// moves the watch to the folder that ZFORCE_DEVICES names at that time.
        /// </summary>
        public static event EventHandler DevicesChanged
        {
            add
            {
                lock (sync)
                {
                    devicesChanged += value;

                    if (watcher == null || watcher.Path != Environment.GetEnvironmentVariable(FolderVariable))
                    {
                        if (watcher != null)
                        {
                            watcher.Dispose();
                        }

                        watcher = Watch();
                    }
                }
            }
            remove
            {
                lock (sync)
                {
                    devicesChanged -= value;
                }
            }
        }

        public string SerialNumber { get { return Path.GetFileNameWithoutExtension(path); } }
        public string Name { get { return Get(values, "Name", ""); } }
        public string HardwareVersion { get { return Get(values, "HardwareVersion", ""); } }
        public string FirmwareVersion { get { return Get(values, "FirmwareVersion", ""); } }
        public bool IsDfu { get { return IsDfuMode(values); } }

        /// <summary>
        /// The units as they are now, by serial number. No folder named gives no units.
        /// </summary>
        public static Device[] GetDevices()
        {
            var folder = Environment.GetEnvironmentVariable(FolderVariable);

            if (string.IsNullOrEmpty(folder))
            {
                return new Device[0];
            }

            var paths = Directory.GetFiles(folder, "*.txt");
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);

            return paths.Select(p => new Device(p)).ToArray();
        }

        /// <summary>
        /// A unit keeps its mode, so entering or leaving DFU rewrites the Dfu line of its file.
        /// </summary>
        public void EnterDfu()
        {
            SetDfu(true);
        }

        public void LeaveDfu()
        {
            SetDfu(false);
        }

        /// <summary>
        /// A restart keeps the unit's mode: only a unit that is gone fails.
        /// </summary>
        public void Reset()
        {
            ReadCurrent();
        }

        /// <summary>
        /// Writes the image, as the unit's flash, to &lt;serial&gt;.bin beside its file, one block
        /// at a time, and reports the percentage written after each block.
        /// </summary>
        public void WriteImage(byte[] image, Action<int> progress)
        {
            if (!IsDfuMode(ReadCurrent()))
            {
                throw new InvalidOperationException(string.Format("Device {0} is not in DFU mode.", SerialNumber));
            }

            if (image == null || image.Length == 0)
            {
                throw new ArgumentException(string.Format("The image for device {0} is empty.", SerialNumber));
            }

            using (var stream = new FileStream(Path.ChangeExtension(path, "bin"), FileMode.Create, FileAccess.Write))
            {
                for (int offset = 0; offset < image.Length; offset += BlockSize)
                {
                    var count = Math.Min(BlockSize, image.Length - offset);

                    stream.Write(image, offset, count);

                    // Programming a block of flash takes a moment on a real unit.
                    Thread.Sleep(1);

                    progress((int)((offset + count) * 100L / image.Length));
                }
            }
        }

        /// <summary>
        /// The Otp line in ASCII, the rest of the area unwritten (0xFF).
        /// </summary>
        public OtpMemory ReadOtpMemory()
        {
            var bytes = Enumerable.Repeat((byte)0xFF, OtpSize).ToArray();
            var text = Encoding.ASCII.GetBytes(Get(ReadCurrent(), "Otp", ""));

            Array.Copy(text, bytes, Math.Min(text.Length, bytes.Length));

            return new OtpMemory(bytes);
        }

        /// <summary>
        /// Only a running unit can test its components. Missing bus lines count as sound.
        /// </summary>
        public ComponentTest TestComponents()
        {
            var current = ReadCurrent();

            if (IsDfuMode(current))
            {
                throw new InvalidOperationException(string.Format("Device {0} is in DFU mode.", SerialNumber));
            }

            return new ComponentTest(
                ParseIndices(Get(current, "OpenSources", "")),
                ParseIndices(Get(current, "OpenSensors", "")),
                ParseBus(Get(current, "HorizontalBus", "Operational")),
                ParseBus(Get(current, "VerticalBus", "Operational")),
                bool.Parse(Get(current, "HorizontalToVertical", "True")),
                bool.Parse(Get(current, "VerticalToHorizontal", "True")));
        }

        private Dictionary<string, string> ReadCurrent()
        {
            if (!File.Exists(path))
            {
                throw new IOException(string.Format("Device {0} is not connected.", SerialNumber));
            }

            return Read(path);
        }

        private void SetDfu(bool dfu)
        {
            ReadCurrent();

            var lines = File.ReadAllLines(path).Where(l => !l.Trim().StartsWith("Dfu=", StringComparison.OrdinalIgnoreCase)).ToList();
            lines.Add(string.Format("Dfu={0}", dfu));

            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Blank lines and lines starting with '#' are skipped; any other line without '=' makes
        /// the file unreadable.
        /// </summary>
        private static Dictionary<string, string> Read(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Trim();

                if (text.Length == 0 || text.StartsWith("#"))
                {
                    continue;
                }

                var index = text.IndexOf('=');

                if (index <= 0)
                {
                    throw new InvalidDataException(string.Format("{0}: \"{1}\" is not a Key=Value line.", path, text));
                }

                result[text.Substring(0, index).Trim()] = text.Substring(index + 1).Trim();
            }

            return result;
        }

        private static string Get(Dictionary<string, string> values, string key, string missing)
        {
            string value;

            return values.TryGetValue(key, out value) ? value : missing;
        }

        private static bool IsDfuMode(Dictionary<string, string> values)
        {
            return bool.Parse(Get(values, "Dfu", "False"));
        }

        private static int[] ParseIndices(string text)
        {
            return text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(i => int.Parse(i.Trim())).ToArray();
        }

        private static BusState ParseBus(string text)
        {
            return (BusState)Enum.Parse(typeof(BusState), text, true);
        }

        private static FileSystemWatcher Watch()
        {
            var folder = Environment.GetEnvironmentVariable(FolderVariable);

            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }

            var result = new FileSystemWatcher(folder, "*.txt");
            FileSystemEventHandler handler = (sender, e) => OnChanged();

            result.Created += handler;
            result.Changed += handler;
            result.Deleted += handler;
            result.Renamed += (sender, e) => OnChanged();
            result.EnableRaisingEvents = true;

            return result;
        }

        private static void OnChanged()
        {
            EventHandler handler;

            lock (sync)
            {
                handler = devicesChanged;
            }

            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The result of a unit's component and bus test.
    /// </summary>
    public class ComponentTest
    {
        public ComponentTest(int[] openSources, int[] openSensors, BusState horizontalBus, BusState verticalBus, bool horizontalToVertical, bool verticalToHorizontal)
        {
            OpenSources = openSources;
            OpenSensors = openSensors;
            HorizontalBus = horizontalBus;
            VerticalBus = verticalBus;
            HorizontalToVertical = horizontalToVertical;
            VerticalToHorizontal = verticalToHorizontal;
        }

        public int[] OpenSources { get; private set; }
        public int[] OpenSensors { get; private set; }
        public BusState HorizontalBus { get; private set; }
        public BusState VerticalBus { get; private set; }
        public bool HorizontalToVertical { get; private set; }
        public bool VerticalToHorizontal { get; private set; }
    }
}
