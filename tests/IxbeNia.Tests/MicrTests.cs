/*
 * Exercises the cheque-reader service object through a SerialDevice that records the commands sent
 * to it and can be fed input lines. Each test builds the device for a product id, starts the
 * reader on it through Pos (open, claim, enable, data events on), then feeds lines and checks the
 * recorded commands, parsed properties, statistics and the events collected by Events. The product
 * id goes into both the device and the hardware id, so one value picks the model on both sides.
 * Nested using blocks dispose the readers before their device.
 */
using System.Linq;
using Microsoft.PointOfService;
using Xunit;

namespace IxbeNia.Tests
{
    public class MicrTests
    {
        /// <summary>
        /// Puts the product id into the hardware id and passes the device's InstanceId, so the
        /// reader is created for the same model and device the test built.
        /// </summary>
        private static TelsaLioMicr Start(SerialDevice device, string productId)
        {
            return Pos.Start<TelsaLioMicr>(DeviceType.Micr, @"USB\Vid_0801&Pid_" + productId, "", device.InstanceId);
        }

        [Fact]
        public void EnablingSendsTheStartUpSettingsOnceAndReadsTheReaderInfo()
        {
            // A cheque reader and a card reader are started on the same 2250 device, yet the SWA
            // setting must appear once, so the second service object on that device must not
            // resend the start-up settings.
            using (var device = new SerialDevice("2250"))
            using (var micr = Start(device, "2250"))
            using (var msr = Pos.Start<TelsaLioMsr>(DeviceType.Msr, @"USB\Vid_0801&Pid_2250", "", device.InstanceId))
            {
                Assert.Equal(1, device.Reader.Commands.Count(c => c.StartsWith("SWA")));
                // Firmware revision and part number come from the reader's answer during enabling;
                // the 2250 answers an empty serial number.
                Assert.Equal("2.10", micr.RetrieveStatistic("FirmwareRevision"));
                Assert.Equal("", micr.RetrieveStatistic("SerialNumber"));
                Assert.Equal("22533003", micr.RetrieveStatistic("PartNumber"));
            }

            using (var device = new SerialDevice("0008"))
            using (var micr = Start(device, "0008"))
            {
                // The first nine commands must match this list in this exact order, so any change
                // to the start-up settings or their sequence breaks this assertion.
                Assert.Equal(new[] { "SWC 11110000", "SWA 00000010", "SWB 01100000", "SWD 00100010", "SWE 00000100", "SWF 00000000", "SWI 00000000", "HW 00111100", "FC 0001" },
                    device.Reader.Commands.Take(9));
                // Unlike the 2250, the 0008 answers a serial number.
                Assert.Equal("B0012345", micr.RetrieveStatistic("SerialNumber"));
            }
        }

        [Fact]
        public void EnablingFailsOnARefusedStartUpSettingOrAnUnknownPort()
        {
            // The fail option makes the device refuse SWD with 123, which must reach the caller as
            // ErrorCodeExtended.
            using (var device = new SerialDevice("0008", "fail=SWD=123"))
            {
                // Created and opened by hand rather than through Start, because enabling throws
                // here and Start would return no object to dispose.
                var micr = Pos.Create<TelsaLioMicr>(DeviceType.Micr, @"USB\Vid_0801&Pid_0008", "", device.InstanceId);
                micr.Open();
                using (micr)
                {
                    micr.Claim(0);
                    Assert.Equal(123, Pos.Throws(() => micr.DeviceEnabled = true).ErrorCodeExtended);
                    // A refused enable must leave DeviceEnabled false.
                    Assert.False(micr.DeviceEnabled);
                    // The refused first open is undone, so enabling again sends the settings again.
                    Assert.Equal(123, Pos.Throws(() => micr.DeviceEnabled = true).ErrorCodeExtended);
                }
            }

            using (var device = new SerialDevice("2250", "version=?123"))
            {
                var micr = Pos.Create<TelsaLioMicr>(DeviceType.Micr, @"USB\Vid_0801&Pid_2250", "", device.InstanceId);
                micr.Open();
                using (micr)
                {
                    micr.Claim(0);
                    Assert.Equal(123, Pos.Throws(() => micr.DeviceEnabled = true).ErrorCodeExtended);
                    // This second attempt is also expected to throw; only the SWA count after it
                    // matters.
                    Pos.Throws(() => micr.DeviceEnabled = true);
                    // The failed query closed the port, so the next enabling sends the settings again.
                    Assert.Equal(2, device.Reader.Commands.Count(c => c.StartsWith("SWA")));
                }
            }

            // No SerialDevice exists for this instance id in the test, so enabling must fail with
            // the plain NoHardware code.
            var unknown = Pos.Create<TelsaLioMicr>(DeviceType.Micr, @"USB\Vid_0801&Pid_0008", "", @"USB\VID_0801&PID_0008\NOT_INSTALLED");
            unknown.Open();
            using (unknown)
            {
                unknown.Claim(0);
                Assert.Equal(ErrorCode.NoHardware, Pos.Throws(() => unknown.DeviceEnabled = true).ErrorCode);
            }
        }

        [Fact]
        public void ChequeLinesAreParsedIntoTheirFields()
        {
            using (var device = new SerialDevice("2250"))
            using (var micr = Start(device, "2250"))
            {
                // Events is attached before Feed so the event raised by the fed line is collected.
                var events = new Events(micr);
                // A line is "cheque " plus the MICR text plus a /status suffix; RawData keeps the
                // text without the suffix, and the bank number is characters five to eight of the
                // transit: 123456789 gives 5678.
                device.Feed("cheque t123456789t 9876543o 1001/00");
                events.Next<DataEventArgs>();
                Assert.Equal(CheckType.Personal, micr.CheckType);
                Assert.Equal(CheckCountryCode.Usa, micr.CountryCode);
                Assert.Equal("123456789", micr.TransitNumber);
                Assert.Equal("5678", micr.BankNumber);
                Assert.Equal("9876543", micr.AccountNumber);
                Assert.Equal("1001", micr.SerialNumber);
                Assert.Equal("t123456789t 9876543o 1001", micr.RawData);

                // Under UPOS, DataEventEnabled is cleared when a data event is delivered, so it is
                // set again or the second cheque would raise no data event.
                micr.DataEventEnabled = true;
                // A d inside the transit field must become a dash and the bank number then comes
                // from after it: 12345d678 gives 12345-678, bank 678, country Canada.
                device.Feed("cheque t12345d678t 9876543o 1001/08");
                events.Next<DataEventArgs>();
                Assert.Equal(CheckCountryCode.Canada, micr.CountryCode);
                Assert.Equal("12345-678", micr.TransitNumber);
                Assert.Equal("678", micr.BankNumber);
            }

            using (var device = new SerialDevice("0008"))
            using (var micr = Start(device, "0008"))
            {
                var events = new Events(micr);
                // A leading o-delimited field with a digit before the transit must parse as a
                // business cheque: serial 001234, Epc 5, and the amount 0000012500 taken from
                // between the a markers.
                device.Feed("cheque o001234o 5t123456789t 9876543o a0000012500a/00");
                events.Next<DataEventArgs>();
                Assert.Equal(CheckType.Business, micr.CheckType);
                Assert.Equal("5", micr.Epc);
                Assert.Equal("0000012500", micr.Amount);
                Assert.Equal("001234", micr.SerialNumber);
                Assert.Equal("9876543", micr.AccountNumber);
            }
        }

        [Fact]
        public void ReadStatusesAndUnparsedLinesBecomeErrorEvents()
        {
            using (var device = new SerialDevice("0008"))
            using (var micr = Start(device, "0008"))
            {
                var events = new Events(micr);
                // Status 01 must give extended code 204 and leave RawData empty.
                device.Feed("cheque t123456789t 9876543o 1001/01");
                var noData = events.Next<DeviceErrorEventArgs>();
                Assert.Equal(204, noData.ErrorCodeExtended);
                Assert.Equal("", micr.RawData);

                // Status 04 gives 203, yet the fields are still parsed, so TransitNumber is set.
                device.Feed("cheque t123456789t 9876543o 1001/04");
                Assert.Equal(203, events.Next<DeviceErrorEventArgs>().ErrorCodeExtended);
                Assert.Equal("123456789", micr.TransitNumber);

                // Text that cannot be parsed gives 203 even with status 00; after these three
                // error lines the counts are one failed parse and two failed reads.
                device.Feed("cheque x123/00");
                Assert.Equal(203, events.Next<DeviceErrorEventArgs>().ErrorCodeExtended);
                Assert.Equal("1", micr.RetrieveStatistic("FailedDataParseCount"));
                Assert.Equal("2", micr.RetrieveStatistic("FailedReadCount"));

                // After this truncated line with status 04, TransitNumber is still 123456789.
                device.Feed("cheque t123456789t 98765/04");
                Assert.Equal(203, events.Next<DeviceErrorEventArgs>().ErrorCodeExtended);
                Assert.Equal("123456789", micr.TransitNumber);

                // An amount field with no closing a marker still gives 203, while the account
                // number reads 9876543.
                device.Feed("cheque t123456789t 9876543o 1001 a00012/00");
                Assert.Equal(203, events.Next<DeviceErrorEventArgs>().ErrorCodeExtended);
                Assert.Equal("9876543", micr.AccountNumber);

                device.Feed("cheque NO MICR");
                // The NO MICR line is followed directly by a good cheque, and the next data event
                // must carry that cheque's serial 1001.
                device.Feed("cheque t123456789t 9876543o 1001/00");
                events.Next<DataEventArgs>();
                Assert.Equal("1001", micr.SerialNumber);
            }
        }

        [Fact]
        public void CheckHealthAsksTheReaderAndDirectIOEchoes()
        {
            using (var device = new SerialDevice("2250"))
            using (var micr = Start(device, "2250"))
            {
                // The internal health check asks the reader, and its result text is also kept in
                // CheckHealthText.
                Assert.Equal("Health check OK.", micr.CheckHealth(HealthCheckLevel.Internal));
                Assert.Equal("Health check OK.", micr.CheckHealthText);
                // DirectIO must hand back its data and object arguments unchanged, here 7 and "x".
                var echo = micr.DirectIO(1, 7, "x");
                Assert.Equal(7, echo.Data);
                Assert.Equal("x", echo.Object);
                Assert.Equal("TelsaLio, Inc.", micr.RetrieveStatistic("ManufacturerName"));
                Assert.Equal("Mini MICR", micr.RetrieveStatistic("ModelName"));
            }
        }
    }
}
