/*
 * Holds the fixed texts the program shows the user: the window title, the name for a firmware
 * package file, the message shown while scanning, and a help text for when a unit is missing or an
 * update fails.
 */
namespace UpdateFirmware
{
    static class ApplicationText
    {
        public const string Title = "AirBar Update Firmware";

        public const string PackageFile = "Firmware Package";

        public const string Scanning = "Scanning  - please wait ...";

        /// <summary>
        /// Lines are split with "\n", and a blank line ("\n\n") separates the part about finding
        /// the unit from the part about failed updates.
        /// </summary>
        public const string TroubleShooting =
            "If your AirBar is not listed:\n" +
            " - Check that the USB cable is plugged in firmly at both ends.\n" +
            " - Connect the AirBar directly to the computer, not through a USB hub.\n" +
            " - Try another USB port, then press F5 to search again.\n\n" +
            "If the update fails:\n" +
            " - Keep the AirBar connected and try the update again.\n" +
            " - Check that the firmware file fits your AirBar model.\n" +
            " - A unit left in DFU mode is listed as such and can be updated again.";
    }
}
