using System;

namespace UpdateFirmware
{
    static class ApplicationArguments
    {
        /// <summary>
        /// The firmware file or folder, the first argument that is not an option. Null when none
        /// is given.
        /// </summary>
        public static string Path { get; private set; }

        /// <summary>
        /// "-dev": hex files, the open button and the developer menu items.
        /// </summary>
        public static bool DevMode { get; private set; }

        /// <summary>
        /// "-dfu": with a firmware present the main window closes at once.
        /// </summary>
        public static bool DfuMode { get; private set; }

        /// <summary>
        /// Options are matched ignoring case. Unknown options are ignored.
        /// </summary>
        public static void Read(string[] args)
        {
            Path = null;
            DevMode = false;
            DfuMode = false;

            foreach (var arg in args)
            {
                if (arg.Equals("-dev", StringComparison.OrdinalIgnoreCase))
                {
                    DevMode = true;
                }
                else if (arg.Equals("-dfu", StringComparison.OrdinalIgnoreCase))
                {
                    DfuMode = true;
                }
                else if (!arg.StartsWith("-") && Path == null)
                {
                    Path = arg;
                }
            }
        }
    }
}
