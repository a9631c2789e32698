using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UpdateFirmware
{
    /// <summary>
    /// One unit as the zForce library lists it. The properties hold what the unit reported when
    /// the list was made; the work on the unit runs through Threads.
    /// </summary>
    class AirBarDevice
    {
        private zForce.Device device;

        private AirBarDevice(zForce.Device device)
        {
            this.device = device;
        }

        /// <summary>
        /// No particular unit: work on it goes to the first unit found.
        /// </summary>
        public static AirBarDevice Empty { get; private set; }

        public bool IsDfu
        {
            get { return device != null && device.IsDfu; }
        }

        /// <summary>
        /// A unit in DFU runs no firmware that could tell its model, so its hardware is Empty.
        /// </summary>
        public AirBarHardware Hardware
        {
            get
            {
                if (device == null || device.IsDfu)
                {
                    return AirBarHardware.Empty;
                }

                return new AirBarHardware(device.Name, device.HardwareVersion);
            }
        }

        /// <summary>
        /// 0.0 when the unit is in DFU or its version does not parse.
        /// </summary>
        public Version FirmwareVersion
        {
            get
            {
                Version version;

                if (device != null && !device.IsDfu && Version.TryParse(device.FirmwareVersion, out version))
                {
                    return version;
                }

                return new Version();
            }
        }

        public string SerialNumber
        {
            get { return device == null ? "" : device.SerialNumber; }
        }

        /// <summary>
        /// Example: "Aldatro AirBar 15.6 (A) - Version: 1.2.0 - Serial: 0001".
        /// </summary>
        public string Text
        {
            get
            {
                if (IsDfu)
                {
                    return string.Format("DFU Mode - Serial: {0}", SerialNumber);
                }

                return string.Format("{0} ({1}) - Version: {2} - Serial: {3}", Hardware.Name, Hardware.Version, FirmwareVersion, SerialNumber);
            }
        }

        /// <summary>
        /// Example: "AirBar 15.6 - Version: 1.2.0".
        /// </summary>
        public string ShortText
        {
            get
            {
                if (IsDfu)
                {
                    return string.Format("AirBar in DFU Mode ({0})", SerialNumber);
                }

                return string.Format("{0} - Version: {1}", Hardware.ShortName, FirmwareVersion);
            }
        }

        public string ToolTipText
        {
            get
            {
                if (IsDfu)
                {
                    return string.Format("DFU Mode\nSerial Number: {0}", SerialNumber);
                }

                return string.Format("Name: {0}\nHardware Version: {1}\nFirmware Version: {2}\nSerial Number: {3}", Hardware.Name, Hardware.Version, FirmwareVersion, SerialNumber);
            }
        }

        /// <summary>
        /// The same unit across reloads: equal serial numbers.
        /// </summary>
        public bool Equals(AirBarDevice other)
        {
            return other != null && SerialNumber.Equals(other.SerialNumber, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AirBarDevice);
        }

        public override int GetHashCode()
        {
            return SerialNumber.ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return Text;
        }

        static AirBarDevice()
        {
            Empty = new AirBarDevice(null);
        }

        private static AirBarDevice[] LoadDevices()
        {
            return zForce.Device.GetDevices().Select(d => new AirBarDevice(d)).ToArray();
        }

        /// <summary>
        /// The unit as it is now, or null when it is gone. Empty finds the first unit.
        /// </summary>
        private zForce.Device Find()
        {
            return zForce.Device.GetDevices().FirstOrDefault(d => device == null || d.SerialNumber.Equals(SerialNumber, StringComparison.OrdinalIgnoreCase));
        }

        private zForce.Device FindConnected()
        {
            var found = Find();

            if (found == null)
            {
                throw new InvalidOperationException(device == null ? "No device found." : string.Format("Device \"{0}\" was not found.", Text));
            }

            return found;
        }

        private ValidationEventArgs ValidateComponents()
        {
            var found = Find();

            if (found == null)
            {
                return new ValidationEventArgs(ValidationError.DeviceNotFound, ValidationError.None, ValidationError.None, false, false);
            }

            if (found.IsDfu)
            {
                return new ValidationEventArgs(ValidationError.DeviceNotOperational, ValidationError.None, ValidationError.None, false, false);
            }

            var test = found.TestComponents();

            return new ValidationEventArgs(ValidationError.None, ToError(test.HorizontalBus), ToError(test.VerticalBus), test.HorizontalToVertical, test.VerticalToHorizontal);
        }

        private static ValidationError ToError(zForce.BusState state)
        {
            switch (state)
            {
                case zForce.BusState.NotFound:
                    return ValidationError.DeviceNotFound;
                case zForce.BusState.NotOperational:
                    return ValidationError.DeviceNotOperational;
                default:
                    return ValidationError.None;
            }
        }

        /// <summary>
        /// A package with no image for the unit's hardware (a unit in DFU has none) first gets its
        /// base image, which lets the unit tell its model: by its OTP fields, else by its hardware
        /// version and component test. The image for that model is then written.
        /// </summary>
        private void Update(AirBarFirmware.IExtractedBinary binary, Action<int> progress)
        {
            byte[] bytes;

            if (!binary.TryGetBytes(Hardware, out bytes))
            {
                Write(binary.GetBaseBytes(), progress);

                var unit = FindConnected();
                var hardware = binary.ToHardware(unit.ReadOtpMemory().Fields);

                if (hardware.IsEmpty)
                {
                    var test = unit.TestComponents();

                    hardware = binary.ToHardware(unit.HardwareVersion, new ComponentInfo(test.OpenSources, new int[0]), new ComponentInfo(test.OpenSensors, new int[0]));
                }

                if (!binary.TryGetBytes(hardware, out bytes))
                {
                    throw new InvalidOperationException(string.Format("No firmware in this file fits the device \"{0}\": it is incompatible.", Text));
                }
            }

            Write(bytes, progress);
        }

        /// <summary>
        /// Enters DFU when the unit is not in it, writes the image and leaves DFU, which restarts
        /// the unit.
        /// </summary>
        private void Write(byte[] bytes, Action<int> progress)
        {
            var unit = FindConnected();

            if (!unit.IsDfu)
            {
                unit.EnterDfu();
            }

            unit.WriteImage(bytes, progress);
            unit.LeaveDfu();
        }

        // Threads

        /// <summary>
        /// Runs the work on the units on one background thread, one piece at a time, in the order
        /// asked. Exactly one handler fires per call: the result handler; else completed, when the
        /// work ended without a result or was stopped by Abort; else exception.
        /// </summary>
        public static class Threads
        {
            private static readonly object sync = new object();
            private static readonly Queue<Work> queue = new Queue<Work>();
            private static Thread thread;
            private static Work current;

            /// <summary>
            /// Handlers are delivered through it, or called on the background thread when none is
            /// set.
            /// </summary>
            public static ISyncObject SyncObject { get; set; }

            /// <summary>
            /// Always delivers a list, empty when the load failed or was stopped.
            /// </summary>
            public static void AsyncLoadDevices(EventHandler<DevicesEventArgs> result)
            {
                AsyncLoadDevices(
                    result,
                    (sender, e) => result(sender, new DevicesEventArgs(e.Devices)),
                    (sender, e) => result(sender, new DevicesEventArgs(new AirBarDevice[0])));
            }

            public static void AsyncLoadDevices(EventHandler<DevicesEventArgs> result, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                Start(new AirBarDevice[0], work => new DevicesEventArgs(LoadDevices()), result, completed, exception);
            }

            public static void AsyncEnterDfu(IEnumerable<AirBarDevice> devices, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                ForEach(devices, device => device.FindConnected().EnterDfu(), completed, exception);
            }

            public static void AsyncLeaveDfu(IEnumerable<AirBarDevice> devices, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                ForEach(devices, device => device.FindConnected().LeaveDfu(), completed, exception);
            }

            public static void AsyncReload(AirBarDevice device, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                ForEach(new AirBarDevice[] { device }, d => d.FindConnected().Reset(), completed, exception);
            }

            public static void AsyncValidateComponents(AirBarDevice device, EventHandler<ValidationEventArgs> result, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                Start(new AirBarDevice[] { device }, work => device.ValidateComponents(), result, completed, exception);
            }

            public static void AsyncReadOneTimeProgrammableMemory(AirBarDevice device, EventHandler<OtpEventArgs> result, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                Start(new AirBarDevice[] { device }, work => new OtpEventArgs(device.FindConnected().ReadOtpMemory()), result, completed, exception);
            }

            /// <summary>
            /// Writes the binary into each unit in turn and reports each unit's progress. A unit
            /// that fails does not stop the others; the failures then reach exception together.
            /// </summary>
            public static void AsyncUpdate(IEnumerable<AirBarDevice> devices, AirBarFirmware.IExtractedBinary binary, EventHandler<ProgressEventArgs> progress, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                var list = devices.ToArray();

                Start<EventArgs>(list, work =>
                {
                    var errors = new List<string>();

                    foreach (var device in list)
                    {
                        if (work.Aborted)
                        {
                            return null;
                        }

                        var percent = -1;

                        try
                        {
                            device.Update(binary, value =>
                            {
                                if (value != percent)
                                {
                                    percent = value;
                                    Deliver(progress, new ProgressEventArgs(device, value));
                                }
                            });
                        }
                        catch (Exception e)
                        {
                            errors.Add(e.Message);
                        }
                    }

                    if (errors.Count != 0)
                    {
                        throw new InvalidOperationException(string.Join("\n\n", errors));
                    }

                    return null;
                }, null, completed, exception);
            }

            /// <summary>
            /// Stops the running work at its next step and drops the work not yet begun; each of
            /// them fires completed.
            /// </summary>
            public static void Abort()
            {
                lock (sync)
                {
                    if (current != null)
                    {
                        current.Aborted = true;
                    }

                    foreach (var work in queue)
                    {
                        work.Aborted = true;
                    }
                }
            }

            private static void ForEach(IEnumerable<AirBarDevice> devices, Action<AirBarDevice> action, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
            {
                var list = devices.ToArray();

                Start<EventArgs>(list, work =>
                {
                    foreach (var device in list)
                    {
                        if (work.Aborted)
                        {
                            return null;
                        }

                        action(device);
                    }

                    return null;
                }, null, completed, exception);
            }

            private static void Start<T>(AirBarDevice[] devices, Func<Work, T> run, EventHandler<T> result, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception) where T : EventArgs
            {
                var work = new Work(devices, run, result, completed, exception);

                lock (sync)
                {
                    queue.Enqueue(work);

                    if (thread == null)
                    {
                        thread = new Thread(Run);
                        thread.IsBackground = true;
                        thread.Start();
                    }
                }
            }

            private static void Run()
            {
                while (true)
                {
                    Work work;

                    lock (sync)
                    {
                        if (queue.Count == 0)
                        {
                            current = null;
                            thread = null;

                            return;
                        }

                        work = current = queue.Dequeue();
                    }

                    work.Execute();
                }
            }

            private static void Deliver(Delegate handler, EventArgs e)
            {
                if (handler == null)
                {
                    return;
                }

                var syncObject = SyncObject;

                if (syncObject != null)
                {
                    syncObject.Synchronize(handler, null, e);
                }
                else
                {
                    handler.DynamicInvoke(null, e);
                }
            }

            // Work

            private sealed class Work
            {
                private AirBarDevice[] devices;
                private Func<Work, EventArgs> run;
                private Delegate result;
                private EventHandler<AsyncEventArgs> completed;
                private EventHandler<ExceptionEventArgs> exception;

                public Work(AirBarDevice[] devices, Func<Work, EventArgs> run, Delegate result, EventHandler<AsyncEventArgs> completed, EventHandler<ExceptionEventArgs> exception)
                {
                    this.devices = devices;
                    this.run = run;
                    this.result = result;
                    this.completed = completed;
                    this.exception = exception;
                }

                public volatile bool Aborted;

                public void Execute()
                {
                    EventArgs args = null;
                    Exception error = null;

                    try
                    {
                        if (!Aborted)
                        {
                            args = run(this);
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }

                    if (!Aborted && args != null)
                    {
                        Deliver(result, args);
                    }
                    else if (Aborted || error == null)
                    {
                        Deliver(completed, new AsyncEventArgs(devices));
                    }
                    else
                    {
                        Deliver(exception, new ExceptionEventArgs(error));
                    }
                }
            }
        }

        // Event arguments

        public class DevicesEventArgs : EventArgs
        {
            public DevicesEventArgs(IEnumerable<AirBarDevice> devices)
            {
                Devices = devices;
            }

            public IEnumerable<AirBarDevice> Devices { get; private set; }
        }

        /// <summary>
        /// The units the work was about; empty when a load ended without a result.
        /// </summary>
        public class AsyncEventArgs : EventArgs
        {
            public AsyncEventArgs(IEnumerable<AirBarDevice> devices)
            {
                Devices = devices;
            }

            public IEnumerable<AirBarDevice> Devices { get; private set; }
        }

        public class ExceptionEventArgs : EventArgs
        {
            public ExceptionEventArgs(Exception exception)
            {
                Exception = exception;
            }

            public Exception Exception { get; private set; }
        }

        public class ProgressEventArgs : EventArgs
        {
            public ProgressEventArgs(AirBarDevice device, int percent)
            {
                Device = device;
                Percent = percent;
            }

            public AirBarDevice Device { get; private set; }
            public int Percent { get; private set; }
        }

        public class OtpEventArgs : EventArgs
        {
            public OtpEventArgs(zForce.OtpMemory memory)
            {
                Memory = memory;
            }

            public zForce.OtpMemory Memory { get; private set; }
        }

        /// <summary>
        /// Success only when no error flag is set and both bus directions are OK.
        /// </summary>
        public class ValidationEventArgs : EventArgs
        {
            public ValidationEventArgs(ValidationError deviceError, ValidationError homeError, ValidationError tailError, bool direction, bool opposite)
            {
                DeviceError = deviceError;
                HomeError = homeError;
                TailError = tailError;
                Direction = direction;
                Opposite = opposite;

                var errors = deviceError | homeError | tailError;

                Result = (errors == ValidationError.None) && direction && opposite ? ValidationResult.Success : ValidationResult.Fail;
            }

            public ValidationResult Result { get; private set; }
            public ValidationError DeviceError { get; private set; }

            /// <summary>
            /// The horizontal bus.
            /// </summary>
            public ValidationError HomeError { get; private set; }

            /// <summary>
            /// The vertical bus.
            /// </summary>
            public ValidationError TailError { get; private set; }

            /// <summary>
            /// Horizontal to vertical.
            /// </summary>
            public bool Direction { get; private set; }

            /// <summary>
            /// Vertical to horizontal.
            /// </summary>
            public bool Opposite { get; private set; }
        }

        public enum ValidationResult
        {
            Success,
            Fail
        }

        [Flags]
        public enum ValidationError
        {
            None = 0,
            DeviceNotFound = 1,
            DeviceNotOperational = 2
        }

        // ComponentInfo

        public interface IIndices
        {
            int Length { get; }
            int this[int index] { get; }
        }

        /// <summary>
        /// The indices of one kind of component (sources or sensors) that a component test found
        /// open. The shorted ones are taken too, but nothing reads them, so they are not kept.
        /// </summary>
        public sealed class ComponentInfo
        {
            public ComponentInfo(IEnumerable<int> open, IEnumerable<int> shorted)
            {
                Open = new Indices(open);
            }

            public IIndices Open { get; private set; }

            private sealed class Indices : IIndices
            {
                private int[] indices;

                public Indices(IEnumerable<int> indices)
                {
                    this.indices = indices.ToArray();
                }

                public int Length { get { return indices.Length; } }

                public int this[int index]
                {
                    get { return indices[index]; }
                }
            }
        }
    }
}
