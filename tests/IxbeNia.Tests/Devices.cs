/*
 * Connects the tests to the readers. Events queues what a service raises so that a test can take
 * it in order. HidDevice makes a named pipe and sets the HID_STANDIN_ environment variables.
 * SerialDevice links a socat pseudo-terminal pair, registers one end as a port under its own
 * instance id, and runs a SerialReader on the other end. A device must exist before the service is
 * started on it, because the pipe, the variables and the registry key are what the service is
 * pointed at.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using IxbeNia.StandIn;
using Microsoft.PointOfService;
using Microsoft.Win32;
using Xunit;

namespace IxbeNia.Tests
{
    /// <summary>What the application is told, in the order the host delivers it.</summary>
    sealed class Events
    {
        /// <summary>
        /// Handlers add from whichever thread raises the event, and tests take events in arrival
        /// order, so a test must take every earlier event before the one it wants.
        /// </summary>
        private readonly BlockingCollection<EventArgs> queue = new BlockingCollection<EventArgs>();

        public Events(PosCommon device)
        {
            device.DataEvent += (s, e) => queue.Add(e);
            device.ErrorEvent += (s, e) => queue.Add(e);
            device.StatusUpdateEvent += (s, e) => queue.Add(e);
        }

        public T Next<T>() where T : EventArgs
        {
            EventArgs e;
            Assert.True(queue.TryTake(out e, 5000), "No event came within 5 s.");
            // Fails when the next event is of another type, for example a StatusUpdateEventArgs
            // taken with Next<DataEventArgs>.
            return Assert.IsAssignableFrom<T>(e);
        }

        public void None()
        {
            EventArgs e;
            Assert.False(queue.TryTake(out e, 300), "An event came: " + e);
        }
    }

    /// <summary>A HID reader of the stand-in: a FIFO that its reports are written into.</summary>
    sealed class HidDevice : IDisposable
    {
        public const string DeviceKey = "stand-in";
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixbenia-hid-" + Guid.NewGuid().ToString("N"));
        private FileStream writer;

        public HidDevice(int inputLength, int securityLevel = 2)
        {
            Process.Start("mkfifo", Path).WaitForExit();
            // These are process-wide, so whatever reads them after this constructor sees the last
            // HidDevice's values. The input length should match the reports written,
            // HidReports.Length0002 or Length0011, and DeviceKey is what HidMsrTests XORs
            // challenges with.
            Environment.SetEnvironmentVariable("HID_STANDIN_INPUT_LENGTH", inputLength.ToString());
            Environment.SetEnvironmentVariable("HID_STANDIN_FEATURE_LENGTH", "24");
            Environment.SetEnvironmentVariable("HID_STANDIN_SECURITY_LEVEL", securityLevel.ToString());
            Environment.SetEnvironmentVariable("HID_STANDIN_SOFTWARE_ID", "21042840A03");
            Environment.SetEnvironmentVariable("HID_STANDIN_DEVICE_KEY", DeviceKey);
        }

        /// <summary>The reader sends a report; the first one plugs it in.</summary>
        public void Swipe(byte[] report)
        {
            // Opening a FIFO for writing blocks until it has a reader, so the first Swipe waits
            // for the service to open the device. After Unplug, the next Swipe opens it again.
            if (writer == null)
                writer = new FileStream(Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            writer.Write(report, 0, report.Length);
            writer.Flush();
        }

        public void Unplug()
        {
            // Closing the only writer gives the reading side end of file, which the unplug test
            // expects to end in an error event.
            if (writer != null)
                writer.Dispose();
            writer = null;
        }

        public void Dispose()
        {
            Unplug();
            File.Delete(Path);
        }
    }

    /// <summary>
    /// A serial reader of the stand-in behind a socat pseudo-terminal pair, its port written to
    /// the registry as Windows' device installation would.
    /// </summary>
    sealed class SerialDevice : IDisposable
    {
        private static int count;
        public readonly string InstanceId;
        public readonly SerialReader Reader;
        private readonly string portName;
        private readonly Process socat;

        public SerialDevice(string product, params string[] options)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixbenia-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            int n = Interlocked.Increment(ref count);
            portName = Path.Combine(dir, "A" + n);
            string reader = Path.Combine(dir, "B" + n);
            // socat links two raw pseudo-terminals: A<n> is the port the service opens, and B<n>
            // is the end the SerialReader uses.
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + portName + " pty,raw,echo=0,link=" + reader);
            // Waits at most 100 × 50 ms = 5 s for both links, and goes on even if they never
            // appear.
            for (int i = 0; i < 100 && !(File.Exists(portName) && File.Exists(reader)); i++)
                Thread.Sleep(50);

            InstanceId = @"USB\VID_0801&PID_" + product + @"\IXB" + Process.GetCurrentProcess().Id + "N" + n;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + InstanceId + @"\Device Parameters"))
                key.SetValue("PortName", portName);

            var settings = new Dictionary<string, string> { { "version", "Version 2.10" }, { "serial", "B0012345" } };
            // Each option splits at its first '=' into name and value, so version=?123 sets
            // version to ?123. An option without '=' maps its whole text to itself.
            foreach (string option in options)
                settings[option.Split('=')[0]] = option.Substring(option.IndexOf('=') + 1);
            Reader = new SerialReader(new FileStream(reader, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1),
                new FileStream(reader, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1), product, settings);
            new Thread(Reader.Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The reader sends a cheque line or card text. Mono's SerialPort never raises
        /// DataReceived, so this stands in for the serial driver and raises it once the bytes
        /// have arrived; all that follows is the project's own path.
        /// </summary>
        public void Feed(string line)
        {
            Reader.Feed(line);
            // Finds the service's shared port object by reflection, keyed by the same path written
            // to the registry, so the service must already hold that port open.
            Type shared = typeof(TelsaLioMsr).Assembly.GetType("IxbeNia.SharedSerialPort");
            var ports = (System.Collections.IDictionary)shared.GetField("s_openPorts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var port = (SerialPort)shared.GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ports[portName]);
            // Waits up to 100 × 20 ms = 2 s for the first bytes, then 50 ms more so the rest of
            // the line has arrived before the event.
            for (int i = 0; i < 100 && port.BytesToRead == 0; i++)
                Thread.Sleep(20);
            Thread.Sleep(50);
            var args = (SerialDataReceivedEventArgs)Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            // Builds SerialDataReceivedEventArgs through its non-public constructor and calls
            // OnDataReceived on the port, as the driver would.
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null).Invoke(port, new object[] { args });
        }

        public void Dispose()
        {
            if (!socat.HasExited)
                socat.Kill();
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Enum\" + InstanceId);
        }
    }
}
