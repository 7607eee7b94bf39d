/*
 * Drives the MICR image check scanner through a SerialDevice whose SerialReader answers as a 0008.
 * Each test starts the service on the device's registry instance id, feeds cheque lines, and then
 * checks both the service's properties and the commands the reader logged. Every cheque image is
 * that reader's blank 320 by 140 TIFF, and its image store starts empty for each device.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.PointOfService;
using Xunit;

namespace IxbeNia.Tests
{
    public class CheckScannerTests
    {
        /// <summary>
        /// The word cheque selects the cheque path. The 0008 reader sends the rest with a leading C
        /// and keeps a blank image ready for TI.
        /// </summary>
        private const string Cheque = "cheque t123456789t 9876543o 1001/00";

        private static TelsaLioMicrImage Start(SerialDevice device)
        {
            return Pos.Start<TelsaLioMicrImage>(DeviceType.CheckScanner, @"USB\Vid_0801&Pid_0008", "", device.InstanceId);
        }

        [Fact]
        public void EnablingReadsTheReaderInfoAndItsEmptyImageStore()
        {
            using (var device = new SerialDevice("0008"))
            using (var scanner = Start(device))
            {
                Assert.Equal("2.10", scanner.RetrieveStatistic("FirmwareRevision"));
                Assert.Equal("B0012345", scanner.RetrieveStatistic("SerialNumber"));
                Assert.Equal(ImageMemoryStatus.Empty, scanner.ImageMemoryStatus);
                // With nothing stored, the reader's FM reply gives 1000000 free bytes. The test
                // expects that divided by 10240 per image, which is 97 in integer division.
                Assert.Equal(1000000 / 10240, scanner.RemainingImagesEstimate);
            }

            // This option makes the reader answer VR with ?123, so enabling meets an error reply
            // whose 123 the test expects as ErrorCodeExtended.
            using (var device = new SerialDevice("0008", "version=?123"))
            {
                var scanner = Pos.Create<TelsaLioMicrImage>(DeviceType.CheckScanner, @"USB\Vid_0801&Pid_0008", "", device.InstanceId);
                scanner.Open();
                using (scanner)
                {
                    scanner.Claim(0);
                    Assert.Equal(123, Pos.Throws(() => scanner.DeviceEnabled = true).ErrorCodeExtended);
                    Pos.Throws(() => scanner.DeviceEnabled = true);
                    // The failed enabling closed the port, so the next one sends the settings again.
                    Assert.Equal(2, device.Reader.Commands.Count(c => c.StartsWith("SWA")));
                }
            }
        }

        [Fact]
        public void ChequeLineFetchesTheImageThatRetrieveImageGives()
        {
            using (var device = new SerialDevice("0008"))
            using (var scanner = Start(device))
            {
                var events = new Events(scanner);
                device.Feed(Cheque);
                events.Next<DataEventArgs>();
                // The reader answers TI with image bytes only after a cheque line, so finding TI
                // shows the service fetched the image while handling the line.
                Assert.Contains("TI", device.Reader.Commands);
                scanner.RetrieveImage(0);
                Assert.Equal(320, scanner.ImageData.Width);
                Assert.Equal(140, scanner.ImageData.Height);
            }
        }

        [Fact]
        public void StoredImagesAreRetrievedAndClearedByFileIndex()
        {
            using (var device = new SerialDevice("0008"))
            using (var scanner = Start(device))
            {
                var events = new Events(scanner);
                device.Feed(Cheque);
                events.Next<DataEventArgs>();
                scanner.StoreImage(0);
                // Each SI adds a file, IMG0001.TIF and then IMG0002.TIF. FileIndex is expected to
                // count from zero, so the second store gives 1.
                scanner.StoreImage(0);
                Assert.Equal(1, scanner.FileIndex);
                Assert.Equal(ImageMemoryStatus.Ok, scanner.ImageMemoryStatus);

                scanner.FileIndex = 0;
                scanner.RetrieveMemory(CheckImageLocate.FileIndex);
                Assert.Equal(320, scanner.ImageData.Width);
                scanner.FileIndex = 2;
                // Only indexes 0 and 1 exist after the two stores, so 2 is refused as Illegal.
                Assert.Equal(ErrorCode.Illegal, Pos.Throws(() => scanner.RetrieveMemory(CheckImageLocate.FileIndex)).ErrorCode);

                scanner.FileIndex = 1;
                scanner.ClearImage(CheckImageClear.FileIndex);
                Assert.Contains(device.Reader.Commands, c => c == "FM DELETE IMG0002.TIF");
                Assert.Equal(ImageMemoryStatus.Ok, scanner.ImageMemoryStatus);
                scanner.ClearImage(CheckImageClear.All);
                Assert.Equal(ImageMemoryStatus.Empty, scanner.ImageMemoryStatus);
            }
        }

        [Fact]
        public void DirectIOSendsARawCommandAndCheckHealthAsksTheReader()
        {
            using (var device = new SerialDevice("0008"))
            using (var scanner = Start(device))
            {
                Assert.Equal("Version 2.10\r", Encoding.ASCII.GetString((byte[])scanner.DirectIO(0, 0, "VR").Object));
                // DirectIO returns the reader's raw reply, carriage return included. An empty
                // command is expected to throw rather than go out.
                Assert.Throws<ArgumentNullException>(() => scanner.DirectIO(0, 0, ""));
                Assert.Equal("Health check OK.", scanner.CheckHealth(HealthCheckLevel.Internal));
            }
        }
    }
}
