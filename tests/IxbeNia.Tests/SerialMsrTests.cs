/*
 * Checks that card swipes fed to a SerialDevice reach the card reader service object and are
 * parsed into its properties. On the 2250, where the cheque reader and the card reader share one
 * device, each kind of line must raise an event only on its own reader. Tracks holds one track 1
 * and one track 2 string that both tests feed as a card line.
 */
using Microsoft.PointOfService;
using Xunit;

namespace IxbeNia.Tests
{
    public class SerialMsrTests
    {
        private const string Tracks = "%B4111111111111111^DOE/JOHN Q.MR^2512101123456?;4111111111111111=2512101987?";

        [Fact]
        public void On2250CardTextGoesToTheMsrAndMicrLinesToTheMicr()
        {
            // None asserts that the reader whose kind of line was not fed raised no event.
            using (var device = new SerialDevice("2250"))
            using (var micr = Pos.Start<TelsaLioMicr>(DeviceType.Micr, @"USB\Vid_0801&Pid_2250", "", device.InstanceId))
            using (var msr = Pos.Start<TelsaLioMsr>(DeviceType.Msr, @"USB\Vid_0801&Pid_2250", "", device.InstanceId))
            {
                var micrEvents = new Events(micr);
                var msrEvents = new Events(msr);
                device.Feed("card " + Tracks);
                msrEvents.Next<DataEventArgs>();
                Assert.Equal("4111111111111111", msr.AccountNumber);
                Assert.Equal("JOHN", msr.FirstName);
                // Track 2 discretionary data is what follows expiry 2512 and service code 101
                // after the separator, here 987.
                Assert.Equal("987", System.Text.Encoding.ASCII.GetString(msr.Track2DiscretionaryData));
                micrEvents.None();

                device.Feed("cheque t123456789t 9876543o 1001/00");
                micrEvents.Next<DataEventArgs>();
                Assert.Equal("9876543", micr.AccountNumber);
                msrEvents.None();
            }
        }

        [Fact]
        public void On0008CardTextAfterItsPrefixIsParsed()
        {
            using (var device = new SerialDevice("0008"))
            using (var msr = Pos.Start<TelsaLioMsr>(DeviceType.Msr, @"USB\Vid_0801&Pid_0008", "", device.InstanceId))
            {
                var events = new Events(msr);
                device.Feed("card " + Tracks);
                events.Next<DataEventArgs>();
                // On the 0008 the same card must report card type BANK and the surname from track
                // 1, and the card reader also answers the device's serial number.
                Assert.Equal("BANK", msr.CardType);
                Assert.Equal("DOE", msr.Surname);
                Assert.Equal("B0012345", msr.RetrieveStatistic("SerialNumber"));
            }
        }
    }
}
