// Stand-in for the TelsaLio HID readers 0002 and 0011: builds the input report that the reader
// sends for a swipe, in the layout that the service object parses.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxbeNia.StandIn
{
    public static class HidReports
    {
        public const int Length0002 = 338;
        public const int Length0011 = 887;

        /// <summary>Encryption status bits of the 0011: on, initial key injected, keys exhausted.</summary>
        public const byte EncryptionOn = 4, KeyInjected = 2, KeysExhausted = 1;

        /// <summary>A null track was not read; a decode status of 1 marks a track that failed.</summary>
        public static byte[] Report0002(string[] tracks, byte[] decodeStatus)
        {
            var report = new byte[Length0002];
            PutTracks(report, tracks, decodeStatus, new[] { 0x08, 0x76, 0xE4 });
            return report;
        }

        /// <summary>
        /// With encryptionStatus EncryptionOn, the tracks go out encrypted with the device key
        /// (triple DES, zero IV) and masked in clear; magnePrint is the card authentication data.
        /// </summary>
        public static byte[] Report0011(string[] tracks, byte[] decodeStatus, byte encryptionStatus, byte[] magnePrint, byte[] dukptSerial, string deviceSerial, byte[] key)
        {
            var report = new byte[Length0011];
            report[0x15D] = report[856] = (byte)magnePrint.Length;
            Array.Copy(magnePrint, 0, report, 0x15E, magnePrint.Length);
            Encoding.ASCII.GetBytes(deviceSerial.PadRight(16), 0, 16, report, 0x1DE);
            report[495] = encryptionStatus;
            if ((encryptionStatus & EncryptionOn) == 0)
            {
                PutTracks(report, tracks, decodeStatus, new[] { 0x08, 0x78, 0xE8 });
                return report;
            }

            Array.Copy(dukptSerial, 0, report, 0x1F0, dukptSerial.Length);
            PutTracks(report, tracks, decodeStatus, new[] { 0x08, 0x78, 0xE8 });
            int[] masked = { 0x1FD, 0x26D, 0x2DD };
            for (int i = 0; i < 3; i++)
            {
                if (tracks[i] == null)
                    continue;
                byte[] clear = Encoding.ASCII.GetBytes(Mask(tracks[i]));
                report[0x1FA + i] = (byte)clear.Length;
                Array.Copy(clear, 0, report, masked[i], clear.Length);
                byte[] encrypted = Encrypt(Encoding.ASCII.GetBytes(tracks[i]), key);
                report[0x355 + i] = (byte)encrypted.Length;
                Array.Copy(encrypted, 0, report, i == 0 ? 0x08 : i == 1 ? 0x78 : 0xE8, encrypted.Length);
            }
            return report;
        }

        /// <summary>Splits typed card text into tracks 1 to 3: each runs from '%' or ';' to '?'.</summary>
        public static string[] Tracks(string text)
        {
            var tracks = new string[3];
            foreach (string track in text.Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim() + "?"))
            {
                int slot = track[0] == '%' && tracks[0] == null ? 0 : track[0] == ';' && tracks[1] == null ? 1 : 2;
                tracks[slot] = track;
            }
            return tracks;
        }

        public static byte[] Encrypt(byte[] clear, byte[] key)
        {
            using (var des = TripleDES.Create())
            {
                des.Key = key;
                des.IV = new byte[8];
                des.Padding = PaddingMode.Zeros;
                using (var encryptor = des.CreateEncryptor())
                    return encryptor.TransformFinalBlock(clear, 0, clear.Length);
            }
        }

        /// <summary>Replaces the account digits between the first six and the last four with '0'.</summary>
        private static string Mask(string track)
        {
            if (track == null)
                return null;
            int end = track.IndexOfAny(new[] { '^', '=' });
            int first = track[1] == 'B' ? 2 : 1;
            if (end - first <= 10)
                return track;
            return track.Substring(0, first + 6) + new string('0', end - first - 10) + track.Substring(end - 4);
        }

        private static void PutTracks(byte[] report, string[] tracks, byte[] decodeStatus, int[] offsets)
        {
            for (int i = 0; i < 3; i++)
            {
                report[1 + i] = decodeStatus[i];
                if (tracks[i] == null)
                    continue;
                byte[] track = Encoding.ASCII.GetBytes(tracks[i]);
                report[4 + i] = (byte)track.Length;
                Array.Copy(track, 0, report, offsets[i], track.Length);
            }
        }
    }
}
