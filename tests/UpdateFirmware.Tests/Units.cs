using System;
using System.IO;
using System.Threading;
using UpdateFirmware;
using Xunit;

// Threads, the unit folder (ZFORCE_DEVICES) and ApplicationArguments are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateFirmware.Tests
{
    /// <summary>
    /// A fresh unit folder for the zForce stand-in, named by ZFORCE_DEVICES while the test runs.
    /// </summary>
    public abstract class Units : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "units_" + Guid.NewGuid().ToString("N"));

        protected Units()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("ZFORCE_DEVICES", Folder);
            AirBarDevice.Threads.SyncObject = null;
        }

        public void Dispose()
        {
            AirBarDevice.Threads.SyncObject = null;
            Directory.Delete(Folder, true);
        }

        protected void Unit(string serial, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Folder, serial + ".txt"), lines);
        }

        protected string Line(string serial, string key)
        {
            foreach (var line in File.ReadAllLines(Path.Combine(Folder, serial + ".txt")))
            {
                if (line.StartsWith(key + "="))
                {
                    return line.Substring(key.Length + 1);
                }
            }

            return null;
        }

        /// <summary>
        /// Runs a window on a thread of its own, as the program's UI thread, and waits until it
        /// has closed.
        /// </summary>
        protected static void RunWindow(ThreadStart run, string failure)
        {
            var thread = new Thread(run);
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), failure);
        }

        internal static AirBarDevice[] Load()
        {
            var outcome = new Outcome();
            AirBarDevice.Threads.AsyncLoadDevices(outcome.On<AirBarDevice.DevicesEventArgs>("result"));
            return System.Linq.Enumerable.ToArray(outcome.Wait<AirBarDevice.DevicesEventArgs>("result").Devices);
        }
    }

    /// <summary>
    /// Records which handler of an Async call fired, and with what.
    /// </summary>
    internal sealed class Outcome
    {
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();
        private string handler;
        private EventArgs args;

        public EventHandler<T> On<T>(string name) where T : EventArgs
        {
            return (sender, e) =>
            {
                handler = name;
                args = e;
                done.Set();
            };
        }

        public T Wait<T>(string expected) where T : EventArgs
        {
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "no handler fired");
            Assert.Equal(expected, handler);
            return (T)args;
        }
    }
}
