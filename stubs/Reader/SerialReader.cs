// Stand-in for the TelsaLio serial readers (2250 Mini MICR, 0008 MICR Image): answers the commands
// that the service objects send over a serial port (here one end of a pseudo-terminal pair), keeps
// the 0008's image store, and sends a cheque line or card text when told so on standard input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace IxbeNia.StandIn
{
    public class SerialReader
    {
        private const int Capacity = 1000000;
        private static readonly string[] StartupSettings = { "SWA", "SWB", "SWC", "SWD", "SWE", "SWF", "SWI", "HW", "FC" };

        private readonly Stream input;
        private readonly Stream output;
        private readonly bool imageReader;
        private readonly Dictionary<string, string> options;
        private readonly List<KeyValuePair<string, byte[]>> store = new List<KeyValuePair<string, byte[]>>();
        /// <summary>Every command received, in order.</summary>
        public readonly List<string> Commands = new List<string>();
        private byte[] currentImage;
        private int imagesTaken;

        /// <param name="product">"2250" or "0008".</param>
        /// <param name="options">version, serial, and fail (a start-up setting to refuse, "SWD=123").</param>
        public SerialReader(Stream input, Stream output, string product, Dictionary<string, string> options)
        {
            this.input = input;
            this.output = output;
            this.options = options;
            imageReader = product == "0008";
        }

        /// <summary>Reads commands, each ended by a carriage return, and answers them until the port closes.</summary>
        public void Serve()
        {
            var command = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b != '\r')
                {
                    command.Append((char)b);
                    continue;
                }
                if (command.Length > 0)
                    Answer(command.ToString());
                command.Clear();
            }
        }

        /// <summary>"cheque LINE" or "card TRACKS", as typed on standard input.</summary>
        public void Feed(string line)
        {
            int space = line.IndexOf(' ');
            string kind = space < 0 ? line : line.Substring(0, space);
            string text = space < 0 ? "" : line.Substring(space + 1);
            if (kind == "cheque")
            {
                if (imageReader)
                    currentImage = Placeholder();
                Send(Encoding.ASCII.GetBytes((imageReader ? "C" : "") + text));
            }
            else if (kind == "card")
                Send(Encoding.ASCII.GetBytes((imageReader ? "M" : "") + text));
            else
                Console.Error.WriteLine("Type 'cheque <MICR line>' or 'card <tracks>'.");
        }

        private void Answer(string command)
        {
            lock (Commands)
                Commands.Add(command);
            string name = command.Split(' ')[0];
            string fail;
            if (StartupSettings.Contains(name))
            {
                if (options.TryGetValue("fail", out fail) && fail.StartsWith(name + "=", StringComparison.Ordinal))
                    Reply("?" + fail.Substring(name.Length + 1) + "\r");
                else if (imageReader)
                    Reply("OK\r");
            }
            else if (command == "VR")
                Reply(options["version"] + "\r");
            else if (command == "SE")
                Reply("SE=" + options["serial"] + "\r");
            else if (!imageReader)
                Reply("?\r");
            else if (command == "FM LIST")
                Reply(store.Count == 0 ? "NO FILES\r"
                    : string.Join("\r", store.Select(f => f.Key + "," + f.Value.Length + ",STORED")) + "\r");
            else if (command == "FM")
                Reply("FM," + store.Count + "," + (Capacity - store.Sum(f => f.Value.Length)) + "\r");
            else if (command == "TI" && currentImage != null)
                Send(currentImage);
            else if (command == "SI" && currentImage != null)
            {
                store.Add(new KeyValuePair<string, byte[]>("IMG" + (++imagesTaken).ToString("D4") + ".TIF", currentImage));
                Reply("SI," + store.Count + "\r");
            }
            else if (command.StartsWith("SF N ", StringComparison.Ordinal) && Stored(command.Substring(5)) >= 0)
                Send(store[Stored(command.Substring(5))].Value);
            else if (command.StartsWith("FM DELETE ", StringComparison.Ordinal) && Stored(command.Substring(10)) >= 0)
            {
                store.RemoveAt(Stored(command.Substring(10)));
                Reply("OK\r");
            }
            else if (command == "FM ERASE")
            {
                store.Clear();
                Reply("OK\r");
            }
            else
                Reply("?\r");
        }

        private int Stored(string name)
        {
            return store.FindIndex(f => f.Key == name);
        }

        /// <summary>A blank cheque-sized image, as TIFF.</summary>
        private static byte[] Placeholder()
        {
            using (var bitmap = new Bitmap(320, 140))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                bitmap.Save(stream, ImageFormat.Tiff);
                return stream.ToArray();
            }
        }

        private void Reply(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        private void Send(byte[] data)
        {
            lock (output)
            {
                output.Write(data, 0, data.Length);
                output.Flush();
            }
        }
    }
}
