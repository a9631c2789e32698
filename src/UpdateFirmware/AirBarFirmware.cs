/*
 * Loads firmware from .dfu, .hex and .nfp files, or from every such file directly inside a folder,
 * into a sorted read-only collection, and builds .nfp packages by zipping DFU files that share a
 * version together with a base image and its component map. Each firmware waits to unpack its
 * content until Extract is called, then keeps the hardware binaries and the optional base binary
 * on the instance. Each Extract call returns a separate ExtractedBinary that reads bytes per
 * hardware through a one-entry cache. Package extraction unzips into a fresh temp folder and keeps
 * every extracted file open for reading until the firmware is disposed; Clean deletes those
 * folders. Hex files go through HexConverter to DFU and are converted again when their write time
 * changes. A package's base binary chooses a device's hardware by matching it against the lines of
 * its map file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UpdateFirmware
{
    abstract class AirBarFirmware : IComparable<AirBarFirmware>, IDisposable
    {
        /// <summary>
        /// Shared zero-length array returned wherever nothing could be read, so callers get an
        /// empty array rather than null.
        /// </summary>
        private static byte[] emptyBytes = new byte[0];

        /// <summary>
        /// Files held open while this firmware lives; LockFile fills it during package extraction
        /// and Dispose releases it.
        /// </summary>
        private FileLocks lockedFiles;
        /// <summary>
        /// Null until the first Extract call fills it. After a failed extraction it holds an empty
        /// array, which is not null, so the extraction is not tried again.
        /// </summary>
        private IEnumerable<IHardwareBinary> binaries;
        /// <summary>
        /// Stays null for DFU and hex files and after a failed extraction; a package that extracts
        /// without error always gets a non-null base, because BinaryFile.Load starts from a default
        /// one.
        /// </summary>
        private IBaseBinary baseBinary;

        /// <summary>
        /// Subclasses unpack their content here and may throw; Extract catches any exception.
        /// </summary>
        protected abstract IEnumerable<IHardwareBinary> ExtractBinaries(out IBaseBinary baseBinary);

        public string Path { get; private set; }
        public string Name { get; private set; }
        public string FileType { get; private set; }
        /// <summary>
        /// Set to 0.0 by the private constructor and replaced only by a successfully parsed
        /// version, so it is never null.
        /// </summary>
        public Version Version { get; protected set; }

        /// <summary>
        /// Runs ExtractBinaries at most once per firmware and keeps the result on this instance.
        /// Every call returns a new ExtractedBinary with its own cache and its own read handle on
        /// the firmware file, so each returned object needs its own Dispose.
        /// </summary>
        public IExtractedBinary Extract()
        {
            if (binaries == null)
            {
                try
                {
                    binaries = ExtractBinaries(out baseBinary);
                }
                catch (Exception)
                {
                    // Any extraction failure leaves no binaries and no base, so the
                    // ExtractedBinary returns empty bytes and Empty hardware instead of throwing.
                    binaries = new IHardwareBinary[0];
                    baseBinary = null;
                }
            }

            return new ExtractedBinary(this);
        }

        /// <summary>
        /// Releases only the handles on extracted package files and sets the field to null, so a
        /// second call does nothing. The extracted binaries stay on the instance, so a later
        /// Extract does not unpack again.
        /// </summary>
        public void Dispose()
        {
            if (lockedFiles != null)
            {
                lockedFiles.Dispose();
                lockedFiles = null;
            }
        }

        /// <summary>
        /// Orders by version first, then by hardware name and size when both sides are DFU or hex
        /// files, and otherwise by path, ignoring case. Two DFU files at version 1.2 are ordered by
        /// CompareNameSize; a package and a DFU at the same version fall back to path order. A null
        /// other sorts before this instance.
        /// </summary>
        public int CompareTo(AirBarFirmware other)
        {
            if (other == null)
            {
                return 1;
            }

            var result = Version.CompareTo(other.Version);

            if (result != 0)
            {
                return result;
            }

            AirBarHardware thisHardware;
            AirBarHardware otherHardware;

            // TryGetHardware succeeds only for DfuFile and HexFile, so any PackageFile skips to
            // the path comparison.
            if (TryGetHardware(this, out thisHardware) && TryGetHardware(other, out otherHardware))
            {
                return AirBarHardware.CompareNameSize(thisHardware, otherHardware);
            }

            return string.Compare(Path, other.Path, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Equality comes from CompareTo, so two DFU files at different paths count as equal when
        /// their version and hardware compare equal.
        /// </summary>
        public bool Equals(AirBarFirmware other)
        {
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AirBarFirmware);
        }

        /// <summary>
        /// Uses only the version. Equal firmwares always share a version, because CompareTo checks
        /// the version first.
        /// </summary>
        public override int GetHashCode()
        {
            return Version.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        public static string DefaultExtension
        {
            // The extension has no leading dot.
            get { return PackageFile.Extension; }
        }

        /// <summary>
        /// Builds a file-dialog filter; GetExtensionFilter(true) gives
        /// "Firmware|*.nfp;*.dfu;*.hex", and with false the hex part is left out.
        /// </summary>
        public static string GetExtensionFilter(bool allowHexFiles)
        {
            var text = new StringBuilder(string.Format("Firmware|*.{0};*.{1}", PackageFile.Extension, DfuFile.Extension));

            if (allowHexFiles)
            {
                text.Append(string.Format(";*.{0}", HexFile.Extension));
            }

            return text.ToString();
        }

        public static void ConvertHexFiles(string path)
        {
            // Loading with hex files allowed creates a HexFile for each .hex, and its constructor
            // calls HexConverter.TryToDfu. The returned collection is thrown away, so that
            // conversion is the only effect.
            Load(path, true);
        }

        /// <summary>
        /// A file path gives a one-item collection and a folder gives a sorted collection of every
        /// recognised file directly inside it. An unknown extension, a missing path or any
        /// exception gives an empty collection that still carries the path.
        /// </summary>
        public static ICollection Load(string path, bool allowHexFiles)
        {
            try
            {
                if (File.Exists(path))
                {
                    AirBarFirmware firmware;

                    if (TryGetFile(path, allowHexFiles, out firmware))
                    {
                        return new AirBarFirmwares(firmware);
                    }
                }
                else if (Directory.Exists(path))
                {
                    var firmwares = new List<AirBarFirmware>();

                    foreach (var p in Directory.GetFiles(path))
                    {
                        AirBarFirmware firmware;

                        if (TryGetFile(p, allowHexFiles, out firmware))
                        {
                            // HexFile.Exists looks for a .hex file with the same base name, so
                            // that pair is listed once, through its HexFile.
                            if (allowHexFiles && firmware is DfuFile && HexFile.Exists(p))
                            {
                                continue; // Omit DFU files with existing Hex files.
                            }

                            firmwares.Add(firmware);
                        }
                    }

                    // The AirBarFirmwares constructor sorts this list with CompareTo.
                    return new AirBarFirmwares(path, firmwares);
                }
            }
            catch (Exception)
            {
            }

            // Reached for an unrecognised file, a path that does not exist, or any exception while
            // loading.
            return new AirBarFirmwares(path);
        }

        public static void Clean()
        {
            // Deletes every nfp_* folder in the temp directory, including folders made by
            // extractions still in use; deletions that fail are skipped without error.
            PackageFile.RemoveTempFiles();
        }

        /// <summary>
        /// Runs conversion on the hex files at both paths, then loads the .dfu file with basePath's
        /// name and the files in filesFolder with hex files excluded.
        /// </summary>
        public static void CreatePackages(string outputFolder, string baseMapPath, string basePath, string filesFolder)
        {
            ConvertHexFiles(basePath);
            ConvertHexFiles(filesFolder);

            basePath = System.IO.Path.ChangeExtension(basePath, DfuFile.Extension);
            var baseFirmwares = Load(basePath, allowHexFiles: false);

            // Packages are made only when exactly one base firmware loads; otherwise the method
            // does nothing.
            if (baseFirmwares.Length == 1)
            {
                CreatePackages(outputFolder, baseMapPath, baseFirmwares[0], Load(filesFolder, allowHexFiles: false));
            }
        }

        public static void CreatePackages(string outputFolder, string baseMapPath, AirBarFirmware baseFirmware, IEnumerable<AirBarFirmware> firmwares)
        {
            // The "as DfuFile" cast passes null for a base of any other type.
            PackageFile.CreateFiles(outputFolder, baseMapPath, baseFirmware as DfuFile, firmwares);
        }

        protected void LockFile(string path)
        {
            // Keeps the file open for reading until Dispose; a path already held, compared
            // ignoring case, is not opened again.
            lockedFiles.Add(path);
        }

        /// <summary>
        /// The constructor is private, so only the nested DfuFile, HexFile and PackageFile classes
        /// can derive from this class.
        /// </summary>
        private AirBarFirmware(string path, string fileType)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(Path);
            FileType = fileType;
            Version = new Version();
            lockedFiles = new FileLocks();
            binaries = null;
            baseBinary = null;
        }

        // Static

        private static byte[] ReadAllBytes(string path)
        {
            // A missing file or any read error gives the shared empty array, never null or an
            // exception.
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
            catch (Exception)
            {
            }

            return emptyBytes;
        }

        /// <summary>
        /// Chooses the firmware type from the extension, so a file named "Board.DFU" becomes a
        /// DfuFile. Building the object parses the file name, and for a HexFile it also runs the
        /// conversion.
        /// </summary>
        private static bool TryGetFile(string path, bool allowHexFiles, out AirBarFirmware firmware)
        {
            // GetExtension returns something like ".DFU"; lowering it, trimming it and removing
            // the dot gives "dfu", which matches the Extension constants.
            var extension = System.IO.Path.GetExtension(path).ToLower().Trim().Replace(".", "");

            if (allowHexFiles && extension == HexFile.Extension)
            {
                firmware = new HexFile(path);

                return true;
            }

            if (extension == DfuFile.Extension)
            {
                firmware = new DfuFile(path);

                return true;
            }

            if (extension == PackageFile.Extension)
            {
                firmware = new PackageFile(path);

                return true;
            }

            firmware = null;

            return false;
        }

        /// <summary>
        /// Only DFU and hex firmware carry parsed hardware; packages return false with a null
        /// result.
        /// </summary>
        private static bool TryGetHardware(AirBarFirmware firmware, out AirBarHardware result)
        {
            var dfu = firmware as DfuFile;

            if (dfu != null)
            {
                result = dfu.Hardware;

                return true;
            }

            var hex = firmware as HexFile;

            if (hex != null)
            {
                result = hex.Hardware;

                return true;
            }

            result = null;

            return false;
        }

        /// <summary>
        /// Used by ToString so blank hardware fields show as "&lt;Unknown&gt;".
        /// </summary>
        private static string ToUnknownString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "<Unknown>";
            }

            return text;
        }

        // AirBarFirmwares

        private sealed class AirBarFirmwares : ICollection
        {
            /// <summary>
            /// Assigned only in the constructors and never changed later, so the collection is
            /// read-only. Only the folder constructor sorts it.
            /// </summary>
            private AirBarFirmware[] firmwares;

            public AirBarFirmwares(string path)
            {
                Path = path;
                firmwares = new AirBarFirmware[0];
            }

            public AirBarFirmwares(AirBarFirmware firmware)
            {
                Path = firmware.Path;
                firmwares = new AirBarFirmware[] { firmware };
            }

            public AirBarFirmwares(string path, IEnumerable<AirBarFirmware> firmwares)
            {
                Path = path;
                var list = new List<AirBarFirmware>(firmwares);
                // Sorts with AirBarFirmware.CompareTo: by version, then hardware, then path.
                list.Sort();
                this.firmwares = list.ToArray();
            }

            public string Path { get; private set; }
            public bool IsEmpty { get { return firmwares.Length == 0; } }
            public int Length { get { return firmwares.Length; } }

            public AirBarFirmware this[int index]
            {
                // An index out of range throws IndexOutOfRangeException from the array.
                get { return firmwares[index]; }
            }

            public int IndexOf(AirBarFirmware firmware)
            {
                // Array.IndexOf uses the overridden Equals, so a different instance with the same
                // version and hardware also counts as found.
                return Array.IndexOf(firmwares, firmware);
            }

            public bool Contains(AirBarFirmware firmware)
            {
                return IndexOf(firmware) >= 0;
            }

            public IEnumerator<AirBarFirmware> GetEnumerator()
            {
                return ((IEnumerable<AirBarFirmware>)firmwares).GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }

        // ExtractedBinary

        private sealed class ExtractedBinary : IExtractedBinary
        {
            /// <summary>
            /// Cache keys for the base image and for the only binary of a DFU or hex file.
            /// object.Equals compares boxed ints by value, so the same constant matches again on
            /// later calls.
            /// </summary>
            private const int BaseId = 0;
            private const int DefaultId = 1;

            /// <summary>
            /// Read handle on the firmware file for this object's lifetime; FileLock holds no
            /// stream when the file could not be opened.
            /// </summary>
            private FileLock file;
            private AirBarFirmware firmware;
            /// <summary>
            /// One-entry cache keyed by hardware, BaseId or DefaultId; switching between keys
            /// replaces the entry, so each switch reads the bytes again.
            /// </summary>
            private ByteCache cache;

            public ExtractedBinary(AirBarFirmware firmware)
            {
                this.file = new FileLock(firmware.Path);
                this.firmware = firmware;
                cache = new ByteCache();
            }

            public bool Contains(AirBarHardware hardware)
            {
                IHardwareBinary binary;

                // Uses the same first-match search as TryGetBytes, so Contains is true exactly
                // when a package has a binary for that hardware.
                return TryGetBinary(hardware, out binary);
            }

            /// <summary>
            /// With a base binary (a package), returns the first binary whose hardware contains the
            /// requested hardware, and gives false with empty bytes when none does. Without a base
            /// (DFU, hex or failed extraction), the hardware is ignored and the only binary is
            /// returned under DefaultId, so a DFU file answers any hardware with its own bytes.
            /// </summary>
            public bool TryGetBytes(AirBarHardware hardware, out byte[] bytes)
            {
                // Matches only when the last lookup used an equal hardware key.
                if (cache.TryGet(hardware, out bytes))
                {
                    return true;
                }

                if (firmware.baseBinary != null)
                {
                    IHardwareBinary binary;

                    if (TryGetBinary(hardware, out binary))
                    {
                        bytes = binary.ToBytes();

                        cache.Set(hardware, bytes);

                        return true;
                    }

                    bytes = emptyBytes;

                    return false;
                }

                // Reached only when there is no base binary; bytes cached earlier under DefaultId
                // are reused.
                if (cache.TryGet(DefaultId, out bytes))
                {
                    return true;
                }

                // The loop returns on the first element; an empty list falls through to false.
                foreach (var b in firmware.binaries)
                {
                    bytes = b.ToBytes();

                    cache.Set(DefaultId, bytes);

                    return true;
                }

                bytes = emptyBytes;

                return false;
            }

            /// <summary>
            /// Reads the base image once and caches it under BaseId. DFU and hex firmware have no
            /// base and get empty bytes. A package without nbf.dfu has a default base with an empty
            /// path, which also gives empty bytes.
            /// </summary>
            public byte[] GetBaseBytes()
            {
                byte[] bytes;

                if (cache.TryGet(BaseId, out bytes))
                {
                    return bytes;
                }

                if (firmware.baseBinary != null)
                {
                    bytes = firmware.baseBinary.ToBytes();

                    cache.Set(BaseId, bytes);

                    return bytes;
                }

                return emptyBytes;
            }

            /// <summary>
            /// Hands matching to the base binary's map lines; without a base the hardware is always
            /// Empty.
            /// </summary>
            public AirBarHardware ToHardware(string hardwareVersion, AirBarDevice.ComponentInfo sources, AirBarDevice.ComponentInfo sensors)
            {
                if (firmware.baseBinary != null)
                {
                    return firmware.baseBinary.GetHardware(hardwareVersion, sources, sensors);
                }

                return AirBarHardware.Empty;
            }

            public AirBarHardware ToHardware(zForce.IOtpMemoryFields fields)
            {
                if (firmware.baseBinary != null)
                {
                    return firmware.baseBinary.GetHardware(fields);
                }

                return AirBarHardware.Empty;
            }

            /// <summary>
            /// Lists the hardware of each binary, sorted by name and size. A DFU or hex file gives
            /// one entry, which is Empty when its name did not parse.
            /// </summary>
            public IEnumerable<AirBarHardware> GetSupportedHardwares()
            {
                var hardwares = new List<AirBarHardware>();

                foreach (var b in firmware.binaries)
                {
                    hardwares.Add(b.Hardware);
                }

                hardwares.Sort(AirBarHardware.CompareNameSize);

                return hardwares;
            }

            /// <summary>
            /// Only the first call does anything: it closes the file handle and drops the cached
            /// bytes. The binaries stay on the firmware for later Extract calls.
            /// </summary>
            public void Dispose()
            {
                if (file != null)
                {
                    file.Dispose();

                    cache.Dispose();

                    file = null;
                    cache = null;
                    firmware = null;
                }
            }

            /// <summary>
            /// Two extracted binaries are equal when their display texts match, that is, the
            /// firmware's ToString.
            /// </summary>
            public bool Equals(IExtractedBinary other)
            {
                if (other == null)
                {
                    return false;
                }

                return ToString().Equals(other.ToString());
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as IExtractedBinary);
            }

            public override int GetHashCode()
            {
                // The hash comes from the firmware, which uses only its version.
                return firmware.GetHashCode();
            }

            public override string ToString()
            {
                return firmware.ToString();
            }

            /// <summary>
            /// Linear search in extraction order; the first binary whose hardware Contains the
            /// requested hardware wins.
            /// </summary>
            private bool TryGetBinary(AirBarHardware hardware, out IHardwareBinary result)
            {
                foreach (var b in firmware.binaries)
                {
                    if (b.Hardware.Contains(hardware))
                    {
                        result = b;

                        return true;
                    }
                }

                result = null;

                return false;
            }

            // ByteCache

            private sealed class ByteCache : IDisposable
            {
                /// <summary>
                /// Holds one key with its bytes; Set overwrites whatever was there before.
                /// </summary>
                private object key;
                private byte[] bytes;

                public ByteCache()
                {
                    key = null;
                    bytes = null;
                }

                public bool TryGet(object key, out byte[] bytes)
                {
                    if (object.Equals(this.key, key))
                    {
                        bytes = this.bytes;

                        return true;
                    }

                    bytes = null;

                    return false;
                }

                public void Set(object key, byte[] bytes)
                {
                    this.key = key;
                    this.bytes = bytes;
                }

                public void Dispose()
                {
                    // Drops the array reference so it can be collected; calling again is harmless.
                    if (bytes != null)
                    {
                        key = null;
                        bytes = null;
                    }
                }

                public override string ToString()
                {
                    // Shows the current key, mainly for debugging.
                    return string.Format("{0}", key);
                }
            }
        }

        // FileLock

        private sealed class FileLock : IDisposable
        {
            /// <summary>
            /// Opened read-only with FileShare.Read, so while it stays open other handles can only
            /// open the file for reading.
            /// </summary>
            private FileStream stream;

            /// <summary>
            /// If opening fails (file missing, in use or no access), the stream stays null and the
            /// object holds nothing. A null or empty path is stored as "&lt;Empty&gt;".
            /// </summary>
            public FileLock(string path)
            {
                try
                {
                    // Path is set before the open attempt, so it is kept even when opening throws.
                    Path = string.IsNullOrEmpty(path) ? "<Empty>" : path;
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception)
                {
                    stream = null;
                }
            }

            public string Path { get; private set; }

            public void Dispose()
            {
                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }
            }

            /// <summary>
            /// Path match that ignores case, used by FileLocks so the same file is not opened
            /// twice.
            /// </summary>
            public bool Equals(string path)
            {
                if (path == null)
                {
                    return false;
                }

                return this.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase);
            }

            public bool Equals(FileLock other)
            {
                if (other == null)
                {
                    return false;
                }

                return Equals(other.Path);
            }

            /// <summary>
            /// A string is compared as a path; any other object goes to base.Equals, which is
            /// reference equality.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is string)
                {
                    return Equals((string)obj);
                }

                return base.Equals(obj as FileLock);
            }

            public override int GetHashCode()
            {
                return Path.GetHashCode();
            }

            public override string ToString()
            {
                return Path;
            }
        }

        // FileLocks

        private sealed class FileLocks : IDisposable
        {
            /// <summary>
            /// Plain list searched one entry at a time in TryFindIndex.
            /// </summary>
            private List<FileLock> files;

            public FileLocks()
            {
                files = new List<FileLock>();
            }

            /// <summary>
            /// Adds a lock only when no held path matches, ignoring case; duplicates are ignored.
            /// </summary>
            public void Add(string path)
            {
                int index;

                if (TryFindIndex(path, out index) == false)
                {
                    files.Add(new FileLock(path));
                }
            }

            /// <summary>
            /// Closes and drops the handle for a matching path; returns false when none is held.
            /// </summary>
            public bool Remove(string path)
            {
                int index;

                if (TryFindIndex(path, out index))
                {
                    files[index].Dispose();
                    files.RemoveAt(index);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Closes every handle, then empties the list.
            /// </summary>
            public void Clear()
            {
                foreach (var file in files)
                {
                    file.Dispose();
                }

                files.Clear();
            }

            /// <summary>
            /// Setting files to null makes a second Dispose do nothing.
            /// </summary>
            public void Dispose()
            {
                if (files != null)
                {
                    Clear();

                    files = null;
                }
            }

            /// <summary>
            /// Returns the position in list order, or -1 when nothing matches.
            /// </summary>
            private bool TryFindIndex(string path, out int index)
            {
                index = 0;

                foreach (var file in files)
                {
                    if (file.Equals(path))
                    {
                        return true;
                    }

                    index++;
                }

                index = -1;

                return false;
            }
        }

        // DfuFile

        private sealed class DfuFile : AirBarFirmware, IHardwareBinary
        {
            /// <summary>
            /// Lowercase with no dot; TryGetFile lowers the extension before comparing.
            /// </summary>
            public const string Extension = "dfu";

            /// <summary>
            /// Reads hardware and version from a file name such as "Board_X-1-2.3". Underscores
            /// become spaces, giving "Board X-1-2.3", and the hyphen between 1 and 2 is padded to
            /// "Board X-1 - 2.3". Splitting on hyphens gives "Board X", "1 " and " 2.3", so the
            /// hardware is ("Board X", "1") and the version is 2.3.
            /// </summary>
            public DfuFile(string path) : base(path, "Dfu")
            {
                var text = new StringBuilder(System.IO.Path.GetFileNameWithoutExtension(path).Replace("_", " ").Trim());

                for (int j = 0; j < text.Length; j++)
                {
                    if (text[j] == '-' && j != 0 && j < text.Length - 1 && char.IsDigit(text[j - 1]) && char.IsDigit(text[j + 1]))
                    {
                        // Adds a space before the hyphen and another after it, moving j past both,
                        // so "1-2" becomes "1 - 2" and the same hyphen is not checked again.
                        text.Insert(j++, ' ');
                        text.Insert(j += 1, ' ');
                    }
                }

                Hardware = AirBarHardware.Empty;
                // Every hyphen splits the name, padded or not; Trim later removes the padding from
                // the last two pieces.
                var array = text.ToString().Split(new char[] { '-' });

                // With three or more pieces, the last is the firmware version, the one before it
                // is the hardware version, and any earlier pieces are joined with " - " to form
                // the hardware name.
                if (array.Length > 2)
                {
                    // Version.TryParse needs at least major.minor, so a last piece such as "3"
                    // fails; the hardware then stays Empty and the version stays 0.0.
                    if (Version.TryParse(array[array.Length - 1].Trim(), out var version))
                    {
                        text = new StringBuilder(array[0]);

                        for (int i = 1; i < array.Length - 2; i++)
                        {
                            text.Append(" - ");
                            text.Append(array[i]);
                        }

                        Hardware = new AirBarHardware(text.ToString(), array[array.Length - 2].Trim());
                        Version = version;
                    }
                }
                else if (array.Length > 1 && (Version.TryParse(array[array.Length - 1].Trim(), out var version)))
                {
                    // With two pieces, such as "Board-1.5", the hardware is "Board" with a blank
                    // hardware version and the version is 1.5.
                    Hardware = new AirBarHardware(array[0], "");
                    Version = version;
                }
            }

            public AirBarHardware Hardware { get; private set; }

            public byte[] ToBytes()
            {
                // Reads the whole file on every call; a missing or unreadable file gives empty
                // bytes.
                return ReadAllBytes(Path);
            }

            public override string ToString()
            {
                // Falls back to the file name when the name did not parse.
                if (Hardware.IsEmpty)
                {
                    return base.ToString();
                }
                return string.Format("Dfu: {0} ({1}) - Version: {2}", ToUnknownString(Hardware.ShortName), ToUnknownString(Hardware.Version), Version);
            }

            /// <summary>
            /// A DFU file is its own and only binary and has no base.
            /// </summary>
            protected override IEnumerable<IHardwareBinary> ExtractBinaries(out IBaseBinary baseBinary)
            {
                baseBinary = null;

                return new IHardwareBinary[] { this };
            }
        }

        // HexFile

        private sealed class HexFile : AirBarFirmware, IHardwareBinary
        {
            public const string Extension = "hex";

            /// <summary>
            /// Output path from the last HexConverter.TryToDfu call, or "" after a failed
            /// conversion.
            /// </summary>
            private string dfuPath;
            /// <summary>
            /// Write time of the hex file at its last conversion; DateTime.MinValue when it could
            /// not be read.
            /// </summary>
            private DateTime lastWriteTime;

            /// <summary>
            /// Builds a temporary DfuFile on the same path only to parse the name exactly as a DFU
            /// name is parsed, then converts right away.
            /// </summary>
            public HexFile(string path) : base(path, "Hex")
            {
                var firmware = new DfuFile(Path);

                Version = firmware.Version;
                Hardware = firmware.Hardware;
                lastWriteTime = GetLastWriteTime(Path);

                UpdateDfuPath();
            }

            public AirBarHardware Hardware { get; private set; }

            /// <summary>
            /// Converts again when the hex file's write time has changed or the DFU from the last
            /// conversion is gone. File.Exists("") is false, so a failed conversion is tried again
            /// on every call.
            /// </summary>
            public byte[] ToBytes()
            {
                var dateTime = GetLastWriteTime(Path);

                if (dateTime != lastWriteTime)
                {
                    lastWriteTime = dateTime;

                    UpdateDfuPath();
                }
                else if (!File.Exists(dfuPath))
                {
                    UpdateDfuPath();
                }

                return ReadAllBytes(dfuPath);
            }

            public override string ToString()
            {
                if (Hardware.IsEmpty)
                {
                    return base.ToString();
                }
                return string.Format("Hex: {0} ({1}) - Version: {2}", ToUnknownString(Hardware.ShortName), ToUnknownString(Hardware.Version), Version);
            }

            public static bool Exists(string path)
            {
                // Looks for a .hex beside the given file, for example "a.hex" for "a.dfu".
                return File.Exists(System.IO.Path.ChangeExtension(path, Extension));
            }

            protected override IEnumerable<IHardwareBinary> ExtractBinaries(out IBaseBinary baseBinary)
            {
                baseBinary = null;

                return new IHardwareBinary[] { this };
            }

            private void UpdateDfuPath()
            {
                // Any failed conversion leaves "", which ReadAllBytes turns into empty bytes.
                if (HexConverter.TryToDfu(Path, out dfuPath) == false)
                {
                    dfuPath = "";
                }
            }

            /// <summary>
            /// Returns local write time, or DateTime.MinValue when the file is missing or
            /// unreadable.
            /// </summary>
            private static DateTime GetLastWriteTime(string path)
            {
                if (File.Exists(path))
                {
                    try
                    {
                        return File.GetLastWriteTime(path);
                    }
                    catch (Exception)
                    {
                    }
                }

                return DateTime.MinValue;
            }
        }

        // PackageFile

        private sealed class PackageFile : AirBarFirmware
        {
            /// <summary>
            /// Also the prefix of the temp folders "nfp_&lt;guid&gt;" used for extraction and
            /// packaging.
            /// </summary>
            public const string Extension = "nfp";

            public PackageFile(string path) : base(path, "Firmware Package")
            {
                // Takes the last run of digits and dots in the file name as the version, so
                // "Package_v2.1.0" gives 2.1.0. A lone "." or blank piece is skipped. When no
                // piece qualifies, or the piece fails Version.TryParse, such as "3", the version
                // stays 0.0.
                if (Version.TryParse(Regex.Split(System.IO.Path.GetFileNameWithoutExtension(Name), @"[^0-9\.]+").LastOrDefault(c => (c != ".") && (c.Trim() != "")), out Version result))
                {
                    Version = result;
                }
            }

            public override string ToString()
            {
                // A label from ApplicationText followed by the parsed version, for example "... -
                // Version: 2.1.0".
                return string.Format("{0} - Version: {1}", ApplicationText.PackageFile, Version);
            }

            public static void RemoveTempFiles()
            {
                // Matches the folder names made by CreateTempFolder.
                var pattern = string.Format("{0}_*", Extension);

                foreach (var p in Directory.GetDirectories(BaseFolder, pattern))
                {
                    // Folders whose files are still held open by an undisposed firmware fail to
                    // delete and are skipped.
                    SafeDelete(p);
                }
            }

            /// <summary>
            /// Makes one package per distinct DFU version, each holding every DFU of that version
            /// plus the base. DFUs A 1.0, B 1.0 and C 2.0 give "1.0.nfp" with A and B, and
            /// "2.0.nfp" with C.
            /// </summary>
            public static void CreateFiles(string outputFolder, string baseMapPath, DfuFile baseFirmware, IEnumerable<AirBarFirmware> firmwares)
            {
                foreach (var maps in new VersionMaps(firmwares, baseFirmware))
                {
                    CreateFile(outputFolder, maps.Version, baseMapPath, baseFirmware, maps.Firmwares);
                }
            }

            /// <summary>
            /// Unzips into a new temp folder, which ExtractToDirectory creates, loads the .dfu
            /// files, then holds every top-level extracted file open. Exceptions reach Extract, and
            /// the temp folder stays until Clean.
            /// </summary>
            protected override IEnumerable<IHardwareBinary> ExtractBinaries(out IBaseBinary baseBinary)
            {
                var folder = CreateTempFolder();

                ZipFile.ExtractToDirectory(Path, folder);

                var binaries = BinaryFile.Load(folder, out baseBinary);

                foreach (var file in Directory.EnumerateFiles(folder))
                {
                    LockFile(file);
                }

                return binaries;
            }

            private static string CreateTempFolder()
            {
                // A new GUID for each call keeps separate extractions and packages in separate
                // folders; the folder is not created here.
                var name = string.Format("{0}_{1}", Extension, Guid.NewGuid());

                return System.IO.Path.Combine(BaseFolder, name);
            }

            private static string BaseFolder
            {
                get { return System.IO.Path.GetTempPath(); }
            }

            /// <summary>
            /// Collects the files in a temp folder, replaces any existing "&lt;version&gt;.nfp" in
            /// the output folder and zips the folder, so version 2.3 gives "2.3.nfp". Any failure
            /// drops this package without error, and its temp folder may stay until Clean.
            /// </summary>
            private static void CreateFile(string outputFolder, Version version, string baseMapPath, DfuFile baseFirmware, IEnumerable<DfuFile> firmwares)
            {
                try
                {
                    var tempFolder = CreateTempFolder();

                    Directory.CreateDirectory(tempFolder);

                    BinaryFile.CreateFiles(tempFolder, baseMapPath, baseFirmware, firmwares);

                    var newFileName = string.Format("{0}.{1}", version, Extension);
                    var newFilePath = System.IO.Path.Combine(outputFolder, newFileName);

                    // ZipFile.CreateFromDirectory throws when the destination exists, so an older
                    // package with the same name is removed first.
                    SafeDelete(newFilePath);

                    ZipFile.CreateFromDirectory(tempFolder, newFilePath);

                    SafeDelete(tempFolder);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Deletes a folder with its contents, or a file; a path that does not exist is a
            /// no-op, and errors are ignored.
            /// </summary>
            private static void SafeDelete(string path)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception)
                {
                }
            }

            // BinaryFile

            private sealed class BinaryFile : IHardwareBinary
            {
                /// <summary>
                /// Only .dfu files in a package are loaded.
                /// </summary>
                private const string SearchPattern = "*.dfu";
                /// <summary>
                /// The base image is "nbf.dfu", matched ignoring case, and its map is
                /// "nbf_map.txt".
                /// </summary>
                private const string BaseFirmwareName = "nbf";
                private const char Separator = '-';

                public string Path { get; private set; }
                public AirBarHardware Hardware { get; private set; }

                /// <summary>
                /// An empty path makes ToBytes return empty bytes; BaseBinaryFile uses this for a
                /// package without a base image.
                /// </summary>
                public BinaryFile()
                {
                    Path = "";
                    Hardware = AirBarHardware.Empty;
                }

                /// <summary>
                /// Reads the top-level .dfu files in the folder. nbf becomes the base with its map.
                /// Other names with two or three hyphen-separated pieces become binaries, and any
                /// other piece count is skipped. The base is never null: without nbf it is a
                /// default with no bytes and no maps.
                /// </summary>
                public static IHardwareBinary[] Load(string folder, out IBaseBinary baseFirmware)
                {
                    var results = new List<IHardwareBinary>();

                    baseFirmware = new BaseBinaryFile();

                    foreach (var path in Directory.GetFiles(folder, SearchPattern))
                    {
                        var fileName = System.IO.Path.GetFileNameWithoutExtension(path);

                        if (fileName.ToLower() == BaseFirmwareName)
                        {
                            baseFirmware = new BaseBinaryFile(path);
                        }
                        else
                        {
                            // "Board_X - 1 - 2.3" splits into "Board_X ", " 1 " and " 2.3", giving
                            // the hardware ("Board X", "1"); the third piece, the firmware
                            // version, is not used.
                            var array = fileName.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries);

                            if (array.Length == 2 || array.Length == 3)
                            {
                                results.Add(new BinaryFile(path, array[0].Trim().Replace("_", " "), array[1].Trim()));
                            }
                        }
                    }

                    return results.ToArray();
                }

                /// <summary>
                /// Copies each DFU under a name that Load parses back. A DFU whose hardware name is
                /// Board X, with hardware version 1 and version 2.3, becomes "Board X - 1 -
                /// 2.3.dfu". The base and its map follow.
                /// </summary>
                public static IEnumerable<string> CreateFiles(string folder, string baseMapPath, DfuFile baseFirmware, IEnumerable<DfuFile> firmwares)
                {
                    var paths = new List<string>();

                    foreach (var firmware in firmwares)
                    {
                        var name = string.Format("{0} {1} {2} {1} {3}.{4}", firmware.Hardware.Name, Separator, firmware.Hardware.Version, firmware.Version, DfuFile.Extension);
                        var path = System.IO.Path.Combine(folder, name);

                        // File.Copy does not overwrite, so two DFUs that produce the same name
                        // make it throw, and CreateFile then drops this package.
                        File.Copy(firmware.Path, path);
                        paths.Add(path);
                    }

                    paths.AddRange(BaseBinaryFile.CreateFiles(folder, baseMapPath, baseFirmware));

                    return paths;
                }

                public byte[] ToBytes()
                {
                    return ReadAllBytes(Path);
                }

                public override string ToString()
                {
                    return System.IO.Path.GetFileName(Path);
                }

                /// <summary>
                /// The base file gets Empty hardware because its hardware comes from map matching.
                /// </summary>
                private BinaryFile(string path)
                {
                    Path = path;
                    Hardware = AirBarHardware.Empty;
                }

                private BinaryFile(string path, string hardwareName, string hardwareVersion)
                {
                    Path = path;
                    Hardware = new AirBarHardware(hardwareName, hardwareVersion);
                }

                // BaseBinaryFile

                private sealed class BaseBinaryFile : IBaseBinary
                {
                    /// <summary>
                    /// The base image file; its path is empty for the default base.
                    /// </summary>
                    private BinaryFile file;
                    /// <summary>
                    /// Map lines loaded beside the base image; the list is empty for the default
                    /// base or a missing map file.
                    /// </summary>
                    private IEnumerable<HardwareComponentMap> maps;

                    public BaseBinaryFile()
                    {
                        file = new BinaryFile();
                        maps = new HardwareComponentMap[0];
                    }

                    public BaseBinaryFile(string path)
                    {
                        file = new BinaryFile(path);
                        // The map is read from nbf_map.txt next to the image; any read failure
                        // leaves the lines parsed so far.
                        maps = HardwareComponentMap.Load(path);
                    }

                    public byte[] ToBytes()
                    {
                        return file.ToBytes();
                    }

                    /// <summary>
                    /// Returns the hardware of the matching line with the smallest difference;
                    /// because the test is a strict less-than, a tie keeps the earlier line in the
                    /// file. Differences 2 and 0 pick the line with 0. No match gives Empty.
                    /// </summary>
                    public AirBarHardware GetHardware(string hardwareVersion, AirBarDevice.ComponentInfo sources, AirBarDevice.ComponentInfo sensors)
                    {
                        var hardware = AirBarHardware.Empty;
                        var min = int.MaxValue;

                        foreach (var m in maps)
                        {
                            int difference;

                            if (m.TryCompareTo(hardwareVersion, sources, sensors, out difference) && difference < min)
                            {
                                min = difference;
                                hardware = m.Hardware;
                            }
                        }

                        return hardware;
                    }

                    /// <summary>
                    /// Every match reports a difference of 0, so the first matching line in the
                    /// file wins.
                    /// </summary>
                    public AirBarHardware GetHardware(zForce.IOtpMemoryFields fields)
                    {
                        var hardware = AirBarHardware.Empty;
                        var min = int.MaxValue;

                        foreach (var m in maps)
                        {
                            int difference;

                            if (m.TryCompareTo(fields, out difference) && difference < min)
                            {
                                min = difference;
                                hardware = m.Hardware;
                            }
                        }

                        return hardware;
                    }

                    /// <summary>
                    /// Writes nbf.dfu and nbf_map.txt under the names Load expects. A missing
                    /// source file throws, and CreateFile then drops the package.
                    /// </summary>
                    public static IEnumerable<string> CreateFiles(string folder, string baseMapPath, DfuFile baseFirmware)
                    {
                        var paths = new List<string>();
                        var path = System.IO.Path.Combine(folder, BaseFirmwareName);

                        path = System.IO.Path.ChangeExtension(path, DfuFile.Extension);

                        File.Copy(baseFirmware.Path, path);
                        paths.Add(path);

                        path = HardwareComponentMap.ToMapPath(path);

                        File.Copy(baseMapPath, path);
                        paths.Add(path);

                        return paths;
                    }

                    // HardwareComponentMap

                    private sealed class HardwareComponentMap
                    {
                        /// <summary>
                        /// One parsed line of the map file.
                        /// </summary>
                        public AirBarHardware Hardware { get; private set; }
                        public AirBarDevice.IIndices OpenSources { get; private set; }
                        public AirBarDevice.IIndices OpenSensors { get; private set; }
                        /// <summary>
                        /// Zero when the line has only four columns.
                        /// </summary>
                        public int NumberOfSources { get; private set; }
                        public int NumberOfSensors { get; private set; }

                        /// <summary>
                        /// Needs an equal hardware version, and the map's open sources and open
                        /// sensors must each match the end of the device's lists. The difference
                        /// counts the extra device entries. Map sources [3,7] against device
                        /// [1,3,7] give 1, and map sensors [] against device [2] give 1, for a
                        /// total of 2.
                        /// </summary>
                        public bool TryCompareTo(string hardwareVersion, AirBarDevice.ComponentInfo sources, AirBarDevice.ComponentInfo sensors, out int difference)
                        {
                            if (!Hardware.EqualVersion(hardwareVersion))
                            {
                                difference = int.MaxValue;

                                return false;
                            }

                            int differenceInSources;

                            if (!TryCompareIndices(OpenSources, sources.Open, out differenceInSources))
                            {
                                difference = int.MaxValue;

                                return false;
                            }

                            int differenceInSensors;

                            if (!TryCompareIndices(OpenSensors, sensors.Open, out differenceInSensors))
                            {
                                difference = int.MaxValue;

                                return false;
                            }

                            difference = differenceInSources + differenceInSensors;

                            return true;
                        }

                        /// <summary>
                        /// Lines without counts (four columns, counts 0) never match here.
                        /// Otherwise the Sources, Sensors and PCBRev fields must all be present and
                        /// equal.
                        /// </summary>
                        public bool TryCompareTo(zForce.IOtpMemoryFields fields, out int difference)
                        {
                            if ((NumberOfSources != 0) &&
                                (NumberOfSensors != 0) &&
                                EqualNumberOfSources(fields) &&
                                EqualNumberOfSensors(fields) &&
                                EqualHardwareVersion(fields))
                            {
                                difference = 0;

                                return true;
                            }

                            difference = int.MaxValue;

                            return false;
                        }

                        public override string ToString()
                        {
                            return Hardware.ToString();
                        }

                        /// <summary>
                        /// Turns "dir/nbf.dfu" into "dir/nbf_map.txt".
                        /// </summary>
                        public static string ToMapPath(string path)
                        {
                            var folderPath = System.IO.Path.GetDirectoryName(path);
                            var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                            var newFileName = string.Format("{0}_map.txt", fileName);

                            return System.IO.Path.Combine(folderPath, newFileName);
                        }
                        /// <summary>
                        /// Takes the image path, switches it to the map path and parses each line.
                        /// Lines that fail to parse are skipped, and a missing file or read error
                        /// ends with the lines parsed so far.
                        /// </summary>
                        public static IEnumerable<HardwareComponentMap> Load(string path)
                        {
                            var results = new List<HardwareComponentMap>();

                            try
                            {
                                path = ToMapPath(path);

                                using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    using (var reader = new StreamReader(fileStream))
                                    {
                                        while (!reader.EndOfStream)
                                        {
                                            HardwareComponentMap map;

                                            if (TryParse(reader.ReadLine(), out map))
                                            {
                                                results.Add(map);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            return results;
                        }

                        private HardwareComponentMap(AirBarHardware hardware, AirBarDevice.IIndices openSources, AirBarDevice.IIndices openSensors, int numberOfSources, int numberOfSensors)
                        {
                            Hardware = hardware;
                            OpenSources = openSources;
                            OpenSensors = openSensors;
                            NumberOfSources = numberOfSources;
                            NumberOfSensors = numberOfSensors;
                        }

                        private bool EqualNumberOfSources(zForce.IOtpMemoryFields fields)
                        {
                            return EqualsIntegerField(NumberOfSources, fields, "Sources");
                        }

                        private bool EqualNumberOfSensors(zForce.IOtpMemoryFields fields)
                        {
                            return EqualsIntegerField(NumberOfSensors, fields, "Sensors");
                        }

                        private bool EqualHardwareVersion(zForce.IOtpMemoryFields fields)
                        {
                            zForce.IOtpMemoryField field;

                            // The PCBRev field is compared through Hardware.EqualVersion.
                            return fields.TryFind("PCBRev", out field) && Hardware.EqualVersion(field.Value);
                        }

                        private static bool EqualsIntegerField(int value, zForce.IOtpMemoryFields fields, string id)
                        {
                            zForce.IOtpMemoryField field;

                            // The field must exist and parse to an int equal to the value; text
                            // that is not a number fails.
                            return fields.TryFind(id, out field) && (int.TryParse(field.Value, out int result) && (result == value));
                        }

                        private static bool TryParse(string text, out HardwareComponentMap result)
                        {
                            // Expects tab-separated columns: hardware version, hardware name, open
                            // sources, open sensors, then optionally the source count and sensor
                            // count. "1\tBoard X\t3;7\t\t24\t12" gives version 1, sources [3,7],
                            // no sensors and counts 24 and 12.
                            var array = text.Split('\t');

                            if ((array.Length != 4) && (array.Length != 6))
                            {
                                result = null;

                                return false;
                            }

                            var hardware = new AirBarHardware(array[1].Trim(), array[0].Trim());

                            if (!TryParseIndices(array[2].Trim(), out var openSources))
                            {
                                result = null;

                                return false;
                            }

                            if (!TryParseIndices(array[3].Trim(), out var openSensors))
                            {
                                result = null;

                                return false;
                            }

                            var numberOfSources = 0;
                            var numberOfSensors = 0;

                            // With six columns both counts must parse, or the whole line is
                            // rejected.
                            if (array.Length == 6)
                            {
                                if (!int.TryParse(array[4].Trim(), out numberOfSources) || !int.TryParse(array[5].Trim(), out numberOfSensors))
                                {
                                    result = null;

                                    return false;
                                }
                            }

                            result = new HardwareComponentMap(hardware, openSources, openSensors, numberOfSources, numberOfSensors);

                            return true;
                        }

                        /// <summary>
                        /// Parses non-negative integers separated by semicolons and skips empty
                        /// entries, so "3;;7" gives [3,7] and "" gives an empty list. A negative or
                        /// non-numeric entry such as "3;-1" rejects the line.
                        /// </summary>
                        private static bool TryParseIndices(string text, out AirBarDevice.IIndices result)
                        {
                            var indices = new List<int>();

                            foreach (var n in text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (int.TryParse(n.Trim(), out int index) && (index >= 0))
                                {
                                    indices.Add(index);
                                }
                                else
                                {
                                    result = null;

                                    return false;
                                }
                            }

                            result = new AirBarDevice.ComponentInfo(indices, new int[0]).Open;

                            return true;
                        }

                        /// <summary>
                        /// Compares from the end, so the map list has to be a suffix of the device
                        /// list. A device list shorter than the map list fails. The difference is
                        /// the number of extra leading device entries, for example map [7] against
                        /// device [3,7] gives 1.
                        /// </summary>
                        private static bool TryCompareIndices(AirBarDevice.IIndices mapIndices, AirBarDevice.IIndices otherIndices, out int difference)
                        {
                            if (otherIndices.Length < mapIndices.Length)
                            {
                                difference = int.MaxValue;

                                return false;
                            }

                            for (int index = 1; index <= mapIndices.Length; index++)
                            {
                                if (!mapIndices[mapIndices.Length - index].Equals(otherIndices[otherIndices.Length - index]))
                                {
                                    difference = int.MaxValue;

                                    return false;
                                }
                            }

                            difference = otherIndices.Length - mapIndices.Length;

                            return true;
                        }
                    }
                }
            }

            // VersionMap

            private sealed class VersionMap
            {
                /// <summary>
                /// DFUs that share one version, kept in the order they were added.
                /// </summary>
                private List<DfuFile> firmwares;

                public VersionMap(DfuFile firmware)
                {
                    Version = firmware.Version;
                    firmwares = new List<DfuFile>();
                    firmwares.Add(firmware);
                }

                public Version Version { get; private set; }
                public IEnumerable<DfuFile> Firmwares { get { return firmwares; } }

                public bool TryAdd(DfuFile firmware)
                {
                    // Adds only on an equal version, so a VersionMap never mixes versions.
                    if (Version.Equals(firmware.Version))
                    {
                        firmwares.Add(firmware);

                        return true;
                    }

                    return false;
                }

                public override string ToString()
                {
                    return Version.ToString();
                }
            }

            // VersionMaps

            private sealed class VersionMaps : IEnumerable<VersionMap>
            {
                private List<VersionMap> maps;

                /// <summary>
                /// Groups DFU firmwares by version in order of first appearance. Non-DFU entries,
                /// version 0.0 (names that did not parse) and any DFU equal to the base by
                /// CompareTo are skipped.
                /// </summary>
                public VersionMaps(IEnumerable<AirBarFirmware> firmwares, AirBarFirmware baseFirmware)
                {
                    var noVersion = new Version();

                    maps = new List<VersionMap>();

                    foreach (var firmware in firmwares)
                    {
                        var dfu = firmware as DfuFile;

                        // Version's != operator compares values, so any DFU whose version is 0.0
                        // is excluded.
                        if ((dfu != null) && (dfu.Version != noVersion) && !dfu.Equals(baseFirmware))
                        {
                            var exists = false;

                            // Each new DFU joins the first group with the same version, or starts
                            // a new group.
                            foreach (var map in maps)
                            {
                                if (map.TryAdd(dfu))
                                {
                                    exists = true;
                                    break;
                                }
                            }

                            if (!exists)
                            {
                                maps.Add(new VersionMap(dfu));
                            }
                        }
                    }
                }

                public IEnumerator<VersionMap> GetEnumerator()
                {
                    return ((IEnumerable<VersionMap>)maps).GetEnumerator();
                }

                /// <summary>
                /// Debug text, for example "Count: 2 = { 1.0, 2.0 }".
                /// </summary>
                public override string ToString()
                {
                    var text = new StringBuilder();

                    foreach (var map in maps)
                    {
                        if (text.Length != 0)
                        {
                            text.Append(", ");
                        }
                        text.Append(map.Version.ToString());
                    }

                    return string.Format("Count: {0} = {{ {1} }}", maps.Count, text);
                }

                System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                {
                    return this.GetEnumerator();
                }
            }
        }

        /// <summary>
        /// Anything that can return its content as bytes.
        /// </summary>
        protected interface IBinary
        {
            byte[] ToBytes();
        }

        /// <summary>
        /// A package's base image, which can also choose the hardware that matches a device's
        /// reported components or its memory fields.
        /// </summary>
        protected interface IBaseBinary : IBinary
        {
            AirBarHardware GetHardware(string hardwareVersion, AirBarDevice.ComponentInfo sources, AirBarDevice.ComponentInfo sensors);
            AirBarHardware GetHardware(zForce.IOtpMemoryFields fields);
        }

        /// <summary>
        /// A binary built for one hardware, matched in TryGetBytes through Hardware.Contains.
        /// </summary>
        protected interface IHardwareBinary : IBinary
        {
            AirBarHardware Hardware { get; }
        }

        /// <summary>
        /// The read-only, sorted result of Load; it is empty when nothing was recognised.
        /// </summary>
        public interface ICollection : IEnumerable<AirBarFirmware>
        {
            string Path { get; }
            bool IsEmpty { get; }
            int Length { get; }

            AirBarFirmware this[int index] { get; }

            int IndexOf(AirBarFirmware firmware);
            bool Contains(AirBarFirmware firmware);
        }

        /// <summary>
        /// Per-use view returned by Extract; it holds the firmware file open until disposed.
        /// </summary>
        public interface IExtractedBinary : IDisposable
        {
            bool Contains(AirBarHardware hardware);
            bool TryGetBytes(AirBarHardware hardware, out byte[] bytes);
            byte[] GetBaseBytes();
            AirBarHardware ToHardware(string hardwareVersion, AirBarDevice.ComponentInfo sources, AirBarDevice.ComponentInfo sensors);
            AirBarHardware ToHardware(zForce.IOtpMemoryFields fields);
            IEnumerable<AirBarHardware> GetSupportedHardwares();
        }
    }
}
