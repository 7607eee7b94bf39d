/*
 * Reads a device type, a hardware id and either a HID path or a device instance id with a serial
 * port name, and can record that port in the registry. PosExplorer then picks a service object
 * from the assembly holding TelsaLioMsr, and Main takes it through Open, Claim and enabling. Input
 * arrives through DataEvent, whose handler prints fields by the object's type and then turns
 * DataEventEnabled back on, because delivering a data event turns it off. The main thread only
 * waits on standard input, and Close runs in finally once input ends or a step throws.
 */
using System;
using IxbeNia;
using Microsoft.PointOfService;
using Microsoft.Win32;

namespace PosDemo
{
    /// <summary>
    /// A short POS application: asks the host for the service object of one device, starts it,
    /// and prints what it reports until standard input ends.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Three arguments mean a HID path; four mean an instance id plus a serial port name.
            // Exit code 2 marks a usage error and 0 a normal end.
            if (args.Length != 3 && args.Length != 4)
            {
                Console.Error.WriteLine("PosDemo Msr|Micr|CheckScanner HARDWARE_ID (HID_DEVICE_PATH | DEVICE_INSTANCE_ID SERIAL_PORT)");
                return 2;
            }
            // Parsing ignores case, so "msr" also works; an unknown name throws an
            // ArgumentException that nothing here catches.
            var type = (DeviceType)Enum.Parse(typeof(DeviceType), args[0], true);
            // The unused one of path and instanceId stays empty, so DeviceInfo gets either a path
            // or an instance id.
            string path = "", instanceId = "";
            if (args.Length == 4)
            {
                // What Windows' device installation writes for a USB serial reader.
                instanceId = args[2];
                // CreateSubKey opens the key or creates it, and writing under HKEY_LOCAL_MACHINE
                // needs administrator rights. The port name is written before the service object
                // is created and opened.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instanceId + @"\Device Parameters"))
                    key.SetValue("PortName", args[3]);
            }
            else
                path = args[2];

            PosCommon device = new PosExplorer(typeof(TelsaLioMsr).Assembly).CreateInstance(new DeviceInfo(type, args[1], path, instanceId));
            // Without setting DataEventEnabled again, later data events would stay queued after
            // the first one is delivered.
            device.DataEvent += (s, e) => { PrintData(device); device.DataEventEnabled = true; };
            device.ErrorEvent += (s, e) =>
            {
                Console.WriteLine("ErrorEvent: {0}, extended {1}, {2}", e.ErrorCode, e.ErrorCodeExtended, e.ErrorLocus);
                // Input errors also wait for DataEventEnabled, so turning it back on here lets
                // later input through while the device is still enabled.
                if (device.DeviceEnabled)
                    device.DataEventEnabled = true;
            };
            device.StatusUpdateEvent += (s, e) => Console.WriteLine("StatusUpdateEvent: {0}", e.Status);

            device.Open();
            try
            {
                // The order matters: enabling the device requires a claim, and data events flow
                // only once DataEventEnabled is set.
                device.Claim(1000);
                device.DeviceEnabled = true;
                device.DataEventEnabled = true;
                // A statistic that was never created prints as an empty value.
                foreach (string name in new[] { "ModelName", "PartNumber", "FirmwareRevision", "SerialNumber" })
                    Console.WriteLine("{0}: {1}", name, device.RetrieveStatistic(name));
                Console.WriteLine("CheckHealth: {0}", device.CheckHealth(HealthCheckLevel.Internal).Trim());
                Console.WriteLine("Ready: swipe a card or feed a cheque.");
                // Blocks until standard input ends, for example on Ctrl+Z or a closed pipe, while
                // events print from the event thread.
                while (Console.ReadLine() != null)
                {
                }
            }
            finally
            {
                // Close also releases a claimed device and ends event delivery, and it runs even
                // when Claim or a statistic throws.
                device.Close();
            }
            return 0;
        }

        private static void PrintData(PosCommon device)
        {
            // The first cast that matches decides what is printed; a service object of none of
            // these types prints nothing.
            var msr = device as TelsaLioMsr;
            var micr = device as TelsaLioMicr;
            var scanner = device as TelsaLioMicrImage;
            if (msr != null)
            {
                Console.WriteLine("DataEvent: card {0}, account {1}, name {2} {3}, expires {4}", msr.CardType, msr.AccountNumber, msr.FirstName, msr.Surname, msr.ExpirationDate);
                Console.WriteLine("  track 1 {0}, track 2 {1}, track 3 {2}", Text(msr.Track1Data), Text(msr.Track2Data), Text(msr.Track3Data));
            }
            else if (micr != null)
            {
                Console.WriteLine("DataEvent: transit {0}, bank {1}, account {2}, serial {3}, amount {4}, country {5}",
                    micr.TransitNumber, micr.BankNumber, micr.AccountNumber, micr.SerialNumber, micr.Amount, micr.CountryCode);
            }
            else if (scanner != null)
            {
                scanner.RetrieveImage(0);
                Console.WriteLine("DataEvent: image {0} x {1}", scanner.ImageData.Width, scanner.ImageData.Height);
            }
        }

        private static string Text(byte[] data)
        {
            // Bytes above 127 have no ASCII character and decode as '?'.
            return System.Text.Encoding.ASCII.GetString(data);
        }
    }
}
