// Stand-in for the TelsaLio readers: starts one as a serial reader on a pseudo-terminal, or as a
// HID reader that writes its input reports into the FIFO that the HID stand-in reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace IxbeNia.StandIn
{
    static class Program
    {
        const string Usage = "Reader serial PORT 2250|0008 [version=TEXT] [serial=TEXT] [fail=SETTING=CODE]\n"
                           + "Reader hid FIFO 0002|0011";
        // How long what the reader sent last, and the unplug, take to reach the example.
        static readonly TimeSpan Settle = TimeSpan.FromSeconds(1);

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var options = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2))
                .ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            if (!options.ContainsKey("version")) options["version"] = "Version 1.00";
            if (!options.ContainsKey("serial")) options["serial"] = "00000001";

            if (args[0] == "serial")
            {
                var reader = new SerialReader(new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1),
                    new FileStream(args[1], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1), args[2], options);
                new Thread(reader.Serve) { IsBackground = true }.Start();
                // Tells examples/run that the port is served, so the example can start.
                Console.WriteLine("serving");
                Console.Error.WriteLine("Reader " + args[2] + " on " + args[1] + ": type 'cheque <MICR line>' or 'card <tracks>'.");
                string line;
                while ((line = Console.ReadLine()) != null)
                    reader.Feed(line);
                Thread.Sleep(Settle);
                // Serve's thread is blocked reading the port, and Mono's shutdown would wait for it.
                Environment.Exit(0);
            }
            else if (args[0] == "hid")
            {
                Console.Error.WriteLine("Reader " + args[2] + " on " + args[1] + ": type the card's tracks, e.g. %B4111111111111111^DOE/JOHN Q.MR^2512101?;4111111111111111=2512101?");
                using (var device = new FileStream(args[1], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        string[] tracks = HidReports.Tracks(line);
                        byte[] report = args[2] == "0002"
                            ? HidReports.Report0002(tracks, new byte[3])
                            : HidReports.Report0011(tracks, new byte[3], 0, new byte[0], null, "", null);
                        device.Write(report, 0, report.Length);
                        device.Flush();
                    }
                    Thread.Sleep(Settle);
                }
                // Closing the FIFO unplugs the reader.
                Thread.Sleep(Settle);
            }
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            return 0;
        }
    }
}
