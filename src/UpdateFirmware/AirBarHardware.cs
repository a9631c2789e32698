/*
 * Holds a hardware device as a trimmed name and version, and builds a quoted display text from
 * them that drives equality, ordering and hashing. A missing part shows as a placeholder in that
 * text. A device with neither part keeps empty text and counts as empty. Two static comparers
 * order devices by a number parsed from the second word of the short name, then by name and
 * version. All of these comparisons ignore case under the current culture.
 */
using System;
using System.Globalization;

namespace UpdateFirmware
{
    class AirBarHardware : IComparable<AirBarHardware>
    {
        public AirBarHardware()
        {
            Name = "";
            Version = "";

            text = "";
        }

        /// <summary>
        /// Null inputs become empty strings before the checks, so (null, "2.1") gives Name "" and
        /// text "\"&lt;None&gt;\" - \"2.1\"".
        /// </summary>
        public AirBarHardware(string name, string version)
        {
            name = Trim(name);
            version = Trim(version);

            if (string.IsNullOrEmpty(name))
            {
                Name = "";

                if (string.IsNullOrEmpty(version))
                {
                    Version = "";
                    text = "";
                    return;
                }

                Version = version;

                text = ToString(EmptyString, Version);
                return;
            }

            if (string.IsNullOrEmpty(version))
            {
                Name = name;
                Version = "";

                text = ToString(Name, EmptyString);
                return;
            }

            Name = name;
            Version = version;

            text = ToString(Name, Version);
        }

        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(text);
            }
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public string ShortName
        {
            get
            {
                // Removes every occurrence of the fixed prefix and trims what remains; TryGetSize
                // reads its words.
                return Name.Replace("Aldatro ", "").Trim();
            }
        }

        public bool EqualName(string name)
        {
            return CompareStrings(Name, name) == 0;
        }

        public bool EqualVersion(string version)
        {
            return CompareStrings(Version, version) == 0;
        }

        /// <summary>
        /// Compares the combined text, so devices differing only in letter case are equal, and any
        /// instance sorts after null.
        /// </summary>
        public int CompareTo(AirBarHardware other)
        {
            if (other == null)
                return 1;

            return CompareStrings(text, other.text);
        }

        public bool Equals(AirBarHardware other)
        {
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AirBarHardware);
        }

        /// <summary>
        /// Unlike EqualName and EqualVersion, this uses ordinal, case-sensitive substring and
        /// equality checks. An empty name is contained in every name, so it matches any device with
        /// the same version. other must not be null.
        /// </summary>
        public bool Contains(AirBarHardware other)
        {
            return (Name.Contains(other.Name) || other.Name.Contains(Name)) && Version.Equals(other.Version);
        }

        /// <summary>
        /// Hashes the same text under the same case-insensitive culture rules that CompareTo uses,
        /// so instances that are equal also hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(text);
        }

        public override string ToString()
        {
            if (IsEmpty)
                return "Empty";

            return text;
        }



        /// <summary>
        /// Built once in a constructor and never changed; it is empty only when both name and
        /// version are empty.
        /// </summary>
        private string text;

        private const string EmptyString = "<None>";

        public static AirBarHardware Empty { get; private set; }



        /// <summary>
        /// Devices with a parsable size sort after those without one. Two sized devices order by
        /// size, so sizes 15 and 24 give a negative result. Equal sizes, or two unsized devices,
        /// fall back to CompareNameVersion.
        /// </summary>
        public static int CompareNameSize(AirBarHardware hardware1, AirBarHardware hardware2)
        {
            float size1, size2;
            if (TryGetSize(hardware1, out size1))
            {
                if (TryGetSize(hardware2, out size2))
                {
                    int compare = size1.CompareTo(size2);
                    if (compare == 0)
                    {
                        return CompareNameVersion(hardware1, hardware2);
                    }
                    else
                    {
                        return compare;
                    }
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (TryGetSize(hardware2, out size2))
                {
                    return -1;
                }
                else
                {
                    return CompareNameVersion(hardware1, hardware2);
                }
            }
        }

        public static int CompareNameVersion(AirBarHardware hardware1, AirBarHardware hardware2)
        {
            int result = CompareStrings(hardware1.Name, hardware2.Name);
            if (result != 0)
                return result;

            return CompareStrings(hardware1.Version, hardware2.Version);
        }

        static AirBarHardware()
        {
            Empty = new AirBarHardware();
        }

        private static string Trim(string text)
        {
            if (text == null)
                return "";

            return text.Trim();
        }

        private static string ToString(string name, string version)
        {
            return String.Format("\"{0}\" - \"{1}\"", name, version);
        }

        private static int CompareStrings(string text1, string text2)
        {
            return String.Compare(text1, text2, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Splits the short name on spaces and parses the second word with the invariant culture,
        /// so "Bar 15.6" yields 15.6. A one-word name or a non-numeric second word gives false and
        /// 0.
        /// </summary>
        private static bool TryGetSize(AirBarHardware hardware, out float result)
        {
            string[] items = hardware.ShortName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if ((items.Length > 1) && float.TryParse(items[1], NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            result = 0.0f;
            return false;
        }
    }
}
