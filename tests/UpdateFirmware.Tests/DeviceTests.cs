/*
 * Tests AirBarDevice and its background worker, AirBarDevice.Threads, against units written as
 * files into Folder. Most tests start an asynchronous call with handlers made by an Outcome and
 * block in Wait until the named handler has run. Two tests run MainForm under RunWindow and steer
 * it from a timer that reads the form's private fields by reflection. SyncObject, through which
 * results are delivered, is static; tests swap in Recorder to see each delivery or Gate to hold
 * the first one and so fix the order of events.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using UpdateFirmware;
using Xunit;

namespace UpdateFirmware.Tests
{
    public class DeviceTests : Units
    {
        /// <summary>
        /// Unit 0001 is running and carries three OTP entries; unit 0002 is in DFU mode and has no
        /// Otp line.
        /// </summary>
        private void TwoUnits()
        {
            Unit("0001", "Name=Aldatro AirBar 15.6", "HardwareVersion=A", "FirmwareVersion=1.2.0", "Dfu=False", "Otp=PCBRev=A;Sources=30;Sensors=31");
            Unit("0002", "Name=Aldatro AirBar 17.3", "HardwareVersion=B", "FirmwareVersion=1.3.0", "Dfu=True");
        }

        [Fact]
        public void LoadListsEachUnitWithItsTextHardwareAndMode()
        {
            TwoUnits();

            var devices = Load();

            Assert.Equal(2, devices.Length);
            Assert.False(devices[0].IsDfu);
            Assert.Equal(new AirBarHardware("Aldatro AirBar 15.6", "A"), devices[0].Hardware);
            // A model that differs only in letter case is the same key.
            Assert.Single(new HashSet<AirBarHardware> { devices[0].Hardware, new AirBarHardware("ALDATRO AIRBAR 15.6", "a") });
            Assert.Equal(new Version(1, 2, 0), devices[0].FirmwareVersion);
            Assert.Equal("Aldatro AirBar 15.6 (A) - Version: 1.2.0 - Serial: 0001", devices[0].Text);
            Assert.Equal("AirBar 15.6 - Version: 1.2.0", devices[0].ShortText);
            Assert.True(devices[1].IsDfu);
            // In DFU mode the model and version in the file are not used: Hardware is empty and
            // FirmwareVersion is 0.0, not B and 1.3.0.
            Assert.True(devices[1].Hardware.IsEmpty);
            Assert.Equal(new Version(), devices[1].FirmwareVersion);

            // A reload gives new objects for the same units.
            var again = Load();
            Assert.Equal(devices[0], again[0]);
            Assert.NotEqual(devices[0], again[1]);
        }

        [Fact]
        public void EnterAndLeaveDfuChangeTheUnitsMode()
        {
            TwoUnits();
            var devices = Load();

            var outcome = new Outcome();
            // Only 0001 is passed, since 0002 is already in DFU; once completed has run, every
            // unit reads as DFU.
            AirBarDevice.Threads.AsyncEnterDfu(devices.Where(d => !d.IsDfu), outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            outcome.Wait<AirBarDevice.AsyncEventArgs>("completed");

            Assert.All(Load(), d => Assert.True(d.IsDfu));
            Assert.Equal("True", Line("0001", "Dfu"));

            outcome = new Outcome();
            AirBarDevice.Threads.AsyncLeaveDfu(Load(), outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            outcome.Wait<AirBarDevice.AsyncEventArgs>("completed");

            Assert.All(Load(), d => Assert.False(d.IsDfu));
        }

        [Fact]
        public void ReloadCompletesForTheUnitAndFailsForAUnitThatIsGone()
        {
            TwoUnits();
            var devices = Load();

            var outcome = new Outcome();
            // Reloading the DFU unit completes with that same unit as its Devices and leaves its
            // Dfu line as it was; once the file is gone, the same call reaches the exception
            // handler with a message naming 0002.
            AirBarDevice.Threads.AsyncReload(devices[1], outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            Assert.Equal(new[] { devices[1] }, outcome.Wait<AirBarDevice.AsyncEventArgs>("completed").Devices);
            Assert.Equal("True", Line("0002", "Dfu"));

            File.Delete(Path.Combine(Folder, "0002.txt"));

            outcome = new Outcome();
            AirBarDevice.Threads.AsyncReload(devices[1], outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            Assert.Contains("0002", outcome.Wait<AirBarDevice.ExceptionEventArgs>("exception").Exception.Message);
        }

        /// <summary>
        /// Right-clicks the second of two listed units in the main window and chooses Reboot.
        /// </summary>
        [Fact]
        public void RebootFromTheMenuOfOneOfSeveralUnitsRestartsThatUnit()
        {
            TwoUnits();
            // Read is static, so dev mode and this argument list stay in force for the MainForm
            // below and after this test.
            ApplicationArguments.Read(new[] { "-dev", Folder });
            var delivered = new ConcurrentQueue<EventArgs>();

            RunWindow(() =>
            {
                using (var form = new MainForm())
                {
                    // Set after the form exists, because Recorder forwards each result to the
                    // form; every result on its way to the window is then also queued in
                    // delivered.
                    AirBarDevice.Threads.SyncObject = new Recorder(form, delivered);
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    // Ticks run on the window's thread every 100 ms; nothing happens until the
                    // form lists both units, and then the timer stops so the reboot is done once.
                    timer.Tick += (sender, e) =>
                    {
                        var boxes = (IList)Field(form, "deviceCheckBoxes");
                        if (boxes.Count != 2)
                        {
                            return;
                        }

                        timer.Stop();
                        var box = (Control)boxes[1];
                        // The cursor is placed over the second box and the menu is shown on it, so
                        // Reboot is tied to unit 0002 whichever of the two the form goes by.
                        Cursor.Position = box.Parent.PointToScreen(new Point(box.Left + 5, box.Top + box.Height / 2));
                        ((ContextMenuStrip)Field(form, "contextMenu")).Show(box, 5, box.Height / 2);
                        ((ToolStripItem)Field(form, "rebootMenuItem")).PerformClick();
                        form.Close();
                    };
                    timer.Start();
                    Application.Run(form);
                }
            }, "the main window did not close");

            // Of all delivered results exactly one is an AsyncEventArgs, and it carries only unit
            // 0002; Single fails if a second one arrived.
            var rebooted = delivered.OfType<AirBarDevice.AsyncEventArgs>().Single();
            Assert.Equal("0002", rebooted.Devices.Single().SerialNumber);
        }

        private static object Field(object target, string name)
        {
            // GetField gives null for a name the type does not have, so renaming one of the form's
            // fields makes these tests fail here with a NullReferenceException.
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        [Fact]
        public void ValidationOfASoundUnitSucceeds()
        {
            // The file has no Dfu, bus or direction lines, which count as a running unit with
            // operational buses and both directions working.
            Unit("0001", "Name=Aldatro AirBar 15.6", "HardwareVersion=A", "FirmwareVersion=1.2.0");

            var e = Validate(Load()[0]);

            Assert.Equal(AirBarDevice.ValidationResult.Success, e.Result);
            Assert.Equal(AirBarDevice.ValidationError.None, e.DeviceError | e.HomeError | e.TailError);
            Assert.True(e.Direction && e.Opposite);
        }

        /// <summary>
        /// HorizontalBus feeds HomeError, VerticalBus feeds TailError and VerticalToHorizontal
        /// feeds Opposite; a unit that is gone or in DFU fails as a whole, with no bus error and
        /// both directions false.
        /// </summary>
        [Theory]
        [InlineData("gone", "DeviceNotFound", "None", "None", false, false)]
        [InlineData("Dfu=True", "DeviceNotOperational", "None", "None", false, false)]
        [InlineData("HorizontalBus=NotFound", "None", "DeviceNotFound", "None", true, true)]
        [InlineData("VerticalBus=NotOperational", "None", "None", "DeviceNotOperational", true, true)]
        [InlineData("VerticalToHorizontal=False", "None", "None", "None", true, false)]
        public void ValidationFailsWithTheErrorOfTheUnitOrItsBuses(string line, string device, string home, string tail, bool direction, bool opposite)
        {
            Unit("0001", "Name=Aldatro AirBar 15.6", "HardwareVersion=A");
            // The unit is loaded while its file is plain and then deleted or rewritten, so the
            // failure only shows if validation reads the unit's present state.
            var unit = Load()[0];
            if (line == "gone")
            {
                File.Delete(Path.Combine(Folder, "0001.txt"));
            }
            else
            {
                Unit("0001", "Name=Aldatro AirBar 15.6", "HardwareVersion=A", line);
            }

            var e = Validate(unit);

            Assert.Equal(AirBarDevice.ValidationResult.Fail, e.Result);
            Assert.Equal(device, e.DeviceError.ToString());
            Assert.Equal(home, e.HomeError.ToString());
            Assert.Equal(tail, e.TailError.ToString());
            Assert.Equal(direction, e.Direction);
            Assert.Equal(opposite, e.Opposite);
        }

        private static AirBarDevice.ValidationEventArgs Validate(AirBarDevice device)
        {
            var outcome = new Outcome();
            // Validate waits for the result handler alone; even a unit that is gone gives a
            // ValidationEventArgs with Fail there, as the first row shows.
            AirBarDevice.Threads.AsyncValidateComponents(device, outcome.On<AirBarDevice.ValidationEventArgs>("result"), outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            return outcome.Wait<AirBarDevice.ValidationEventArgs>("result");
        }

        [Fact]
        public void OtpReadOfNoParticularUnitShowsTheFirstUnitsEntries()
        {
            TwoUnits();

            var outcome = new Outcome();
            // Empty stands for no particular unit, so the first one, 0001, is read; its Otp line
            // fills the start of the area and the rest stays 0xFF, as the last byte shows.
            AirBarDevice.Threads.AsyncReadOneTimeProgrammableMemory(AirBarDevice.Empty, outcome.On<AirBarDevice.OtpEventArgs>("result"), outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            var memory = outcome.Wait<AirBarDevice.OtpEventArgs>("result").Memory;

            Assert.Equal(0xFF, memory.Bytes[memory.Bytes.Length - 1]);
            Assert.Equal("PCBRev=A\nSources=30\nSensors=31", OtpString.FromBytes(memory.Bytes, true).ToString());
        }

        [Fact]
        public void OtpReadWithNoUnitReachesTheExceptionHandler()
        {
            var outcome = new Outcome();
            AirBarDevice.Threads.AsyncReadOneTimeProgrammableMemory(AirBarDevice.Empty, outcome.On<AirBarDevice.OtpEventArgs>("result"), outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));

            Assert.Equal("No device found.", outcome.Wait<AirBarDevice.ExceptionEventArgs>("exception").Exception.Message);
        }

        /// <summary>
        /// Presses the OTP button of the dialog that Refresh opens while its scan is held, so the
        /// dialog has closed before the OTP read's result arrives.
        /// </summary>
        [Fact]
        public void OtpButtonOfTheWaitingDialogShowsTheMemoryAfterTheDialogHasClosed()
        {
            TwoUnits();
            ApplicationArguments.Read(new[] { "-dev", Folder });
            var gate = new Gate();
            var shown = false;

            RunWindow(() =>
            {
                using (var form = new MainForm())
                {
                    // Step 0 waits for both units, installs the gate and presses Refresh; step 1
                    // waits until the dialog is open and its scan's delivery is held, presses OTP,
                    // and only then releases the scan.
                    var step = 0;
                    // The deadline closes the window even when no box appears, so the test fails
                    // on its assertion rather than hanging.
                    var deadline = DateTime.Now.AddSeconds(30);
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (sender, e) =>
                    {
                        var dialog = Application.OpenForms.OfType<WaitingForm>().FirstOrDefault();
                        var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "OTP Memory");
                        if (step == 0 && ((IList)Field(form, "deviceCheckBoxes")).Count == 2)
                        {
                            step = 1;
                            gate.Form = form;
                            AirBarDevice.Threads.SyncObject = gate;
                            // BeginInvoke lets this tick return before Refresh runs and opens its
                            // dialog, so later ticks can find that dialog.
                            form.BeginInvoke(new Action(((ToolStripItem)Field(form, "refreshMenuItem")).PerformClick));
                        }
                        else if (step == 1 && dialog != null && gate.Entered.IsSet)
                        {
                            step = 2;
                            ((Button)Field(dialog, "otpButton")).PerformClick();
                            gate.Release.Set();
                        }
                        else if (box != null)
                        {
                            shown = true;
                            box.DialogResult = DialogResult.OK;
                        }
                        else if (shown || DateTime.Now > deadline)
                        {
                            timer.Stop();
                            form.Close();
                        }
                    };
                    timer.Start();
                    Application.Run(form);
                }
            }, "the main window did not close");

            Assert.True(shown, "no OTP Memory box came up");
        }

        [Fact]
        public void ANewUnitFileRaisesDevicesChanged()
        {
            var changed = new ManualResetEventSlim();
            EventHandler handler = (sender, e) => changed.Set();
            // The handler is added before the files are written so the folder is already watched,
            // and removed in finally because the event is static and outlives the test.
            zForce.Device.DevicesChanged += handler;
            try
            {
                TwoUnits();

                Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                zForce.Device.DevicesChanged -= handler;
            }
        }

        [Fact]
        public void AFailedLoadStillDeliversAnEmptyList()
        {
            TwoUnits();
            // One line that is not Key=Value makes the whole load fail: the exception handler gets
            // InvalidDataException, and Load then gives no units rather than the two readable
            // ones.
            Unit("0003", "not a key and value");

            var outcome = new Outcome();
            AirBarDevice.Threads.AsyncLoadDevices(outcome.On<AirBarDevice.DevicesEventArgs>("result"), outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            Assert.IsType<InvalidDataException>(outcome.Wait<AirBarDevice.ExceptionEventArgs>("exception").Exception);

            Assert.Empty(Load());
        }

        [Fact]
        public void AbortedWorkFiresCompleted()
        {
            TwoUnits();
            var gate = new Gate();
            // The gate has no Form, so the held delivery and all later ones run on the background
            // thread itself.
            AirBarDevice.Threads.SyncObject = gate;

            // The first load holds the background thread in its delivery, so the OTP read waits
            // behind it until Abort has marked it.
            var first = new Outcome();
            AirBarDevice.Threads.AsyncLoadDevices(first.On<AirBarDevice.DevicesEventArgs>("result"));
            // Waiting until the gate is entered makes sure the load is held before the OTP read is
            // queued.
            Assert.True(gate.Entered.Wait(TimeSpan.FromSeconds(10)));

            var outcome = new Outcome();
            AirBarDevice.Threads.AsyncReadOneTimeProgrammableMemory(AirBarDevice.Empty, outcome.On<AirBarDevice.OtpEventArgs>("result"), outcome.On<AirBarDevice.AsyncEventArgs>("completed"), outcome.On<AirBarDevice.ExceptionEventArgs>("exception"));
            // Abort comes while the OTP read is still queued; after release the held load still
            // delivers its result, and the read fires completed with the Empty it was given as its
            // Devices.
            AirBarDevice.Threads.Abort();
            gate.Release.Set();

            first.Wait<AirBarDevice.DevicesEventArgs>("result");
            Assert.Equal(new[] { AirBarDevice.Empty }, outcome.Wait<AirBarDevice.AsyncEventArgs>("completed").Devices);
        }

        /// <summary>
        /// Records each result that reaches the main window.
        /// </summary>
        private sealed class Recorder : ISyncObject
        {
            private readonly ISyncObject form;
            private readonly ConcurrentQueue<EventArgs> delivered;

            public Recorder(ISyncObject form, ConcurrentQueue<EventArgs> delivered)
            {
                this.form = form;
                this.delivered = delivered;
            }

            /// <summary>
            /// A delivered method is an event handler called with a sender and event arguments, so
            /// args[1] is the event arguments; they are queued before the form is asked to deliver
            /// them.
            /// </summary>
            public void Synchronize(Delegate method, params object[] args)
            {
                delivered.Enqueue((EventArgs)args[1]);
                form.Synchronize(method, args);
            }
        }

        /// <summary>
        /// Holds the first delivery until released, then delivers at once, through Form when it
        /// is set.
        /// </summary>
        private sealed class Gate : ISyncObject
        {
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
            public ISyncObject Form;

            /// <summary>
            /// Both events stay set once set, so only the first call blocks until Release and later
            /// calls pass straight through; without Form the method runs on the caller's thread.
            /// </summary>
            public void Synchronize(Delegate method, params object[] args)
            {
                Entered.Set();
                Release.Wait();
                if (Form != null)
                {
                    Form.Synchronize(method, args);
                }
                else
                {
                    method.DynamicInvoke(args);
                }
            }
        }
    }
}
