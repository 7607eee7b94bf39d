/*
 * Checks the card reader service object's property rules on the HID model, with no SerialDevice
 * involved. OpenMsr creates and opens the reader, and each test asserts the PosControlException
 * codes and messages for out-of-range values, for properties that depend on each other, and for
 * calls made before Open, Claim or enabling.
 */
using Microsoft.PointOfService;
using Xunit;

namespace IxbeNia.Tests
{
    public class MsrSettingsTests
    {
        /// <summary>
        /// Opens without claiming, so tests that need the claim call Claim themselves.
        /// </summary>
        private static TelsaLioMsr OpenMsr()
        {
            var msr = Pos.Create<TelsaLioMsr>(DeviceType.Msr, @"HID\Vid_0801&Pid_0002");
            msr.Open();
            return msr;
        }

        [Fact]
        public void OpenedReaderAnswersItsModelStatistics()
        {
            using (var msr = OpenMsr())
            {
                Assert.Equal(ControlState.Idle, msr.State);
                Assert.Equal("USB swipe reader", msr.RetrieveStatistic("ModelName"));
                Assert.Equal("21040140", msr.RetrieveStatistic("PartNumber"));
            }
        }

        [Fact]
        public void TrackSelectionsOutsideTheReaderRangeAreIllegal()
        {
            using (var msr = OpenMsr())
            {
                // Zero tracks and the value 16 are refused with Illegal, while tracks 1 to 4
                // together are accepted.
                var tooFew = Pos.Throws(() => msr.TracksToRead = MsrTracks.None);
                Assert.Equal(ErrorCode.Illegal, tooFew.ErrorCode);
                Assert.StartsWith("The number of tracks to read is invalid", tooFew.Message);
                Assert.Equal(ErrorCode.Illegal, Pos.Throws(() => msr.TracksToRead = (MsrTracks)16).ErrorCode);
                msr.TracksToRead = MsrTracks.Track1 | MsrTracks.Track2 | MsrTracks.Track3 | MsrTracks.Track4;

                // Writing track 1 alone is refused on this model with the write-specific message.
                var write = Pos.Throws(() => msr.TracksToWrite = MsrTracks.Track1);
                Assert.Equal(ErrorCode.Illegal, write.ErrorCode);
                Assert.StartsWith("The number of tracks to write is invalid", write.Message);
            }
        }

        [Fact]
        public void DecodeDataAndParseDecodeDataFollowEachOther()
        {
            using (var msr = OpenMsr())
            {
                // Clearing DecodeData must clear ParseDecodeData, and setting ParseDecodeData must
                // set DecodeData again, because parsed data needs decoded data.
                msr.DecodeData = false;
                Assert.False(msr.ParseDecodeData);
                msr.ParseDecodeData = true;
                Assert.True(msr.DecodeData);
            }
        }

        [Fact]
        public void ClaimedOnlyCallsNeedTheClaim()
        {
            var msr = Pos.Create<TelsaLioMsr>(DeviceType.Msr, @"HID\Vid_0801&Pid_0002");
            // Before Open even a property read fails with Closed; ToString makes the lambda call
            // the getter.
            Assert.Equal(ErrorCode.Closed, Pos.Throws(() => msr.TracksToRead.ToString()).ErrorCode);
            msr.Open();
            using (msr)
            {
                // After Open, card properties and enabling need the claim, and after Claim,
                // CheckHealth still needs the device enabled and fails with Disabled.
                Assert.Equal(ErrorCode.NotClaimed, Pos.Throws(() => msr.RetrieveCardProperty("AccountNumber")).ErrorCode);
                Assert.Equal(ErrorCode.NotClaimed, Pos.Throws(() => msr.DeviceEnabled = true).ErrorCode);
                msr.Claim(0);
                Assert.Equal(ErrorCode.Disabled, Pos.Throws(() => msr.CheckHealth(HealthCheckLevel.Internal)).ErrorCode);
            }
        }
    }
}
