/*
 * Tests firmware updates against the unit files in the Units folder, where each serial.txt
 * describes a unit and serial.bin is read back as the image it ended with. Each test writes
 * firmware, extracts it, runs the update through ProgressForm or AsyncUpdate, and then compares
 * the images; the package tests build packages with CreatePackages first.
 */
using System;
using System.IO;
using System.Text;
using UpdateFirmware;
using Xunit;

namespace UpdateFirmware.Tests
{
    public class UpdateTests : Units
    {
        /// <summary>
        /// The three arrays have distinct contents, so each image read back shows which firmware
        /// reached a unit, and Base is what an unmatched unit is expected to end with.
        /// </summary>
        private static readonly byte[] Base = { 1, 1, 1 };
        private static readonly byte[] Bar15 = { 15, 6, 0, 1 };
        private static readonly byte[] Bar17 = { 17, 3, 0, 2 };

        private string Firmware(string name, byte[] bytes)
        {
            var path = Path.Combine(Folder, "firmware", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private byte[] Image(string serial)
        {
            return File.ReadAllBytes(Path.Combine(Folder, serial + ".bin"));
        }

        [Fact]
        public void ADfuFileIsWrittenIntoEveryCheckedUnit()
        {
            Unit("0001", "Name=Aldatro AirBar 15.6", "HardwareVersion=A", "FirmwareVersion=1.2.0");
            // A unit in DFU with no other fields is still expected to receive the image.
            Unit("0002", "Dfu=True");
            var firmware = AirBarFirmware.Load(Firmware("Aldatro_AirBar_15.6-A-2.0.0.dfu", Bar15), false)[0];

            using (var binary = firmware.Extract())
            {
                var devices = Load();
                RunWindow(() =>
                {
                    using (var form = new ProgressForm(450, devices, binary))
                    {
                        form.ShowDialog();
                    }
                }, "the progress form did not close");
            }

            Assert.Equal(Bar15, Image("0001"));
            Assert.Equal(Bar15, Image("0002"));
            // After the update no unit, including 0002, reports DFU any more.
            Assert.All(Load(), d => Assert.False(d.IsDfu));
        }

        /// <summary>
        /// Builds a 2.0.0 package with images for "Aldatro AirBar 15.6" A and 17.3 B, its base
        /// image and map, and updates the units in it.
        /// </summary>
        private AirBarDevice.ExceptionEventArgs UpdateFromPackage(string expected = "completed")
        {
            Firmware("Aldatro_AirBar_15.6-A-2.0.0.dfu", Bar15);
            Firmware("Aldatro_AirBar_17.3-B-2.0.0.dfu", Bar17);
            var basePath = Firmware(Path.Combine("base", "nbf.dfu"), Base);
            // Row A ends in 30 and 31, the values of the OTP fields in the DFU test below.
            var mapPath = Firmware(Path.Combine("base", "nbf_map.txt"), Encoding.ASCII.GetBytes("A\tAldatro AirBar 15.6\t3;7\t1;2\t30\t31\nB\tAldatro AirBar 17.3\t4\t2\t34\t35\n"));
            var output = Path.Combine(Folder, "packages");
            Directory.CreateDirectory(output);

            // Packages are expected to be named by version, so the 2.0.0 firmware gives 2.0.0.nfp.
            AirBarFirmware.CreatePackages(output, mapPath, basePath, Path.Combine(Folder, "firmware"));

            var firmware = AirBarFirmware.Load(Path.Combine(output, "2.0.0.nfp"), false)[0];
            try
            {
                using (var binary = firmware.Extract())
                {
                    var outcome = new Outcome();
                    AirBarDevice.Threads.AsyncUpdate(Load(), binary, null, outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
                    // Waiting for EventArgs accepts either handler, and when completed fires the
                    // as cast returns null.
                    return outcome.Wait<EventArgs>(expected) as AirBarDevice.ExceptionEventArgs;
                }
            }
            finally
            {
                firmware.Dispose();
                AirBarFirmware.Clean();
            }
        }

        [Fact]
        public void APackageGivesAUnitTheImageForItsHardware()
        {
            Unit("0001", "Name=Aldatro AirBar 17.3", "HardwareVersion=B", "FirmwareVersion=1.2.0");

            UpdateFromPackage();

            Assert.Equal(Bar17, Image("0001"));
        }

        [Fact]
        public void AUnitInDfuIsIdentifiedByItsOtpFields()
        {
            // The unit has no Name or FirmwareVersion line, so it must be matched through its OTP
            // fields.
            Unit("0001", "Dfu=True", "HardwareVersion=A", "Otp=PCBRev=A;Sources=30;Sensors=31");

            UpdateFromPackage();

            Assert.Equal(Bar15, Image("0001"));
            Assert.Equal("False", Line("0001", "Dfu"));
        }

        [Fact]
        public void AUnitInDfuWithoutOtpFieldsIsIdentifiedByItsComponentTest()
        {
            // Without OTP fields, only the open sources and sensors lines are left to pick row B.
            Unit("0001", "Dfu=True", "HardwareVersion=B", "OpenSources=1;4", "OpenSensors=2");

            UpdateFromPackage();

            Assert.Equal(Bar17, Image("0001"));
        }

        [Fact]
        public void AnIncompatibleUnitEndsInAnErrorThatNamesItAndTheOthersAreStillWritten()
        {
            Unit("0001", "Name=Aldatro AirBar 15.6", "HardwareVersion=A", "FirmwareVersion=1.2.0");
            // No map row has hardware Z, so this unit cannot be matched.
            Unit("0009", "Dfu=True", "HardwareVersion=Z");

            var e = UpdateFromPackage("exception");

            Assert.Contains("0009", e.Exception.Message);
            Assert.DoesNotContain("0001", e.Exception.Message);
            Assert.Equal(Bar15, Image("0001"));
            // The unmatched unit still ends with the base image, and the error names only it.
            Assert.Equal(Base, Image("0009"));
        }
    }
}
