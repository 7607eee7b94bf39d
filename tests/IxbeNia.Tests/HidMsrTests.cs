/*
 * Tests the TelsaLioMsr service against HidDevice pipes, writing the input reports that HidReports
 * builds for the 0002 and 0011 readers. Each test starts the service on the pipe's path, swipes
 * reports, and takes results in the order Events delivers them. The tests cover parsed bank and
 * licence fields, card- and track-level errors, 0011 encryption, masking and security data, device
 * authentication at security levels 2 to 4, DirectIO and CheckHealth, and the handling of a
 * missing reader, a disable and an unplug.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IxbeNia.StandIn;
using Microsoft.PointOfService;
using Xunit;

namespace IxbeNia.Tests
{
    public class HidMsrTests
    {
        /// <summary>
        /// Format code B, account 4111111111111111, name DOE/JOHN Q.MR, expiry 2512, service code
        /// 101 and discretionary data 123456, giving 47 characters with the sentinels.
        /// </summary>
        private const string Track1 = "%B4111111111111111^DOE/JOHN Q.MR^2512101123456?";
        /// <summary>
        /// 29 characters holding the account, expiry 2512, service code 101 and discretionary data
        /// 987.
        /// </summary>
        private const string Track2 = ";4111111111111111=2512101987?";
        private static readonly byte[] Good = new byte[3];
        private static readonly byte[] TripleDesKey = Encoding.ASCII.GetBytes("0123456789ABCDEFFEDCBA98");

        private static TelsaLioMsr Start(HidDevice device, string productId)
        {
            return Pos.Start<TelsaLioMsr>(DeviceType.Msr, @"HID\Vid_0801&Pid_" + productId, device.Path);
        }

        private static string Text(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }

        [Fact]
        public void BankCardSwipeOn0002GivesItsParsedProperties()
        {
            using (var device = new HidDevice(HidReports.Length0002))
            using (var msr = Start(device, "0002"))
            {
                var events = new Events(msr);
                device.Swipe(HidReports.Report0002(new[] { Track1, Track2, null }, Good));
                // Status carries each track's length in its own byte, with track 1 in bits 0 to 7,
                // so the expected value is 47 + 29 × 256 = 7471.
                Assert.Equal(Track1.Length + (Track2.Length << 8), events.Next<DataEventArgs>().Status);

                Assert.Equal("BANK", msr.CardType);
                Assert.Equal("4111111111111111", msr.AccountNumber);
                Assert.Equal("DOE", msr.Surname);
                Assert.Equal("JOHN", msr.FirstName);
                Assert.Equal("Q", msr.MiddleInitial);
                Assert.Equal("MR", msr.Title);
                Assert.Equal("2512", msr.ExpirationDate);
                Assert.Equal("101", msr.ServiceCode);
                Assert.Equal("123456", Text(msr.Track1DiscretionaryData));
                Assert.Equal("987", Text(msr.Track2DiscretionaryData));
                // Sentinels are off at first, so Track1Data lacks the leading % and trailing ?.
                // Turning them on gives Track2 whole.
                Assert.Equal(Track1.Substring(1, Track1.Length - 2), Text(msr.Track1Data));
                msr.TransmitSentinels = true;
                Assert.Equal(Track2, Text(msr.Track2Data));
                Assert.Equal("DOE", msr.RetrieveCardProperty("Surname"));
                Assert.Contains("ServiceCode", msr.CardPropertyList);
                Assert.Equal(ErrorCode.Illegal, Pos.Throws(() => msr.RetrieveCardProperty("Height")).ErrorCode);
                Assert.Equal("1", msr.RetrieveStatistic("GoodReadCount"));
            }
        }

        [Fact]
        public void DriversLicenceSwipeGivesItsLicenceFields()
        {
            using (var device = new HidDevice(HidReports.Length0002))
            using (var msr = Start(device, "0002"))
            {
                var events = new Events(msr);
                // Track 1 holds state CA, the city, a $-separated name and the address. Track 2
                // holds a six-digit prefix, then licence number 1234567890, expiry 2512 and birth
                // date 19900101, as the assertions below split them.
                device.Swipe(HidReports.Report0002(new[] { "%CAOAKLAND^DOE$JOHN$JR^123 MAIN ST^?", ";6360141234567890=251219900101?", null }, Good));
                events.Next<DataEventArgs>();

                Assert.Equal("AAMVA", msr.CardType);
                Assert.Equal("CA", msr.RetrieveCardProperty("State"));
                Assert.Equal("OAKLAND", msr.RetrieveCardProperty("City"));
                Assert.Equal("123 MAIN ST", msr.RetrieveCardProperty("Address"));
                Assert.Equal("DOE", msr.Surname);
                Assert.Equal("JOHN", msr.FirstName);
                Assert.Equal("JR", msr.Suffix);
                Assert.Equal("1234567890", msr.RetrieveCardProperty("LicenseNumber"));
                Assert.Equal("2512", msr.ExpirationDate);
                Assert.Equal("19900101", msr.RetrieveCardProperty("BirthDate"));
                Assert.Contains("Height", msr.CardPropertyList);
            }
        }

        [Fact]
        public void FailedTrackIsReportedAtTheChosenErrorLevel()
        {
            using (var device = new HidDevice(HidReports.Length0002))
            using (var msr = Start(device, "0002"))
            {
                var events = new Events(msr);
                // A decode status of 1 in the middle marks track 2 as failed.
                byte[] badTrack2 = HidReports.Report0002(new[] { Track1, Track2, null }, new byte[] { 0, 1, 0 });
                device.Swipe(badTrack2);
                var cardLevel = events.Next<DeviceErrorEventArgs>();
                Assert.Equal(ErrorCode.Failure, cardLevel.ErrorCode);
                // At the default card level, one failed track fails the whole read with Failure at
                // the Input locus.
                Assert.Equal(ErrorLocus.Input, cardLevel.ErrorLocus);

                msr.ErrorReportingType = MsrErrorReporting.TrackLevel;
                device.Swipe(badTrack2);
                var trackLevel = events.Next<DeviceErrorEventArgs>();
                Assert.Equal(ErrorCode.Extended, trackLevel.ErrorCode);
                // At track level, each track gets one byte of ErrorCodeExtended, with track 1 in
                // bits 0 to 7. Failure therefore lands in bits 8 to 15 for track 2, and track 1's
                // byte stays 0.
                Assert.Equal((int)ErrorCode.Failure << 8, trackLevel.ErrorCodeExtended);

                device.Swipe(HidReports.Report0002(new[] { Track1, Track2, null }, Good));
                events.Next<DataEventArgs>();
                // Both errored swipes count as failed reads, and the last swipe as good.
                Assert.Equal("2", msr.RetrieveStatistic("FailedReadCount"));
                Assert.Equal("1", msr.RetrieveStatistic("GoodReadCount"));
            }
        }

        [Fact]
        public void EncryptedSwipeOn0011GivesEncryptedTracksAndSecurityData()
        {
            byte[] magnePrint = Enumerable.Range(1, 13).Select(i => (byte)i).ToArray();
            byte[] dukptSerial = Enumerable.Range(0x90, 10).Select(i => (byte)i).ToArray();
            using (var device = new HidDevice(HidReports.Length0011))
            using (var msr = Start(device, "0011"))
            {
                var events = new Events(msr);
                // With EncryptionOn, the report carries the encrypted tracks, masked clear copies,
                // this DUKPT serial and the magnePrint bytes.
                device.Swipe(HidReports.Report0011(new[] { Track1, Track2, null }, Good,
                    HidReports.EncryptionOn | HidReports.KeyInjected, magnePrint, dukptSerial, "B0012345", TripleDesKey));
                events.Next<DataEventArgs>();

                // Zero padding rounds up to 8-byte blocks: track 1's 47 bytes become 48, and track
                // 2's 29 become 32.
                byte[] encrypted = HidReports.Encrypt(Encoding.ASCII.GetBytes(Track1), TripleDesKey);
                Assert.Equal(encrypted, msr.Track1EncryptedData);
                Assert.Equal(encrypted.Length, msr.Track1EncryptedDataLength);
                Assert.Equal(HidReports.Encrypt(Encoding.ASCII.GetBytes(Track2), TripleDesKey).Length, msr.Track2EncryptedDataLength);
                // The account comes from the masked clear track. In track 1 the digits start at
                // index 2 after %B and end at the '^' at index 18. That gives 16 − 10 = 6 middle
                // digits turned to 0, leaving 411111, 000000, 1111.
                Assert.Equal("4111110000001111", msr.AccountNumber);
                Assert.Equal(dukptSerial, msr.AdditionalSecurityInformation);
                Assert.Equal(13, msr.CardAuthenticationDataLength);
                // The length byte says 13, yet the data is expected as 16 bytes: magnePrint
                // followed by three zero bytes taken from the report.
                Assert.Equal(magnePrint.Concat(new byte[3]), msr.CardAuthenticationData);
            }
        }

        [Fact]
        public void EncryptionStatusFaultsEndAsFailedReads()
        {
            using (var device = new HidDevice(HidReports.Length0011))
            using (var msr = Start(device, "0011"))
            {
                var events = new Events(msr);
                // First EncryptionOn without KeyInjected, then with KeysExhausted set. Each is
                // expected to end as a Failure error rather than a data event.
                foreach (byte status in new[] { HidReports.EncryptionOn, (byte)(HidReports.EncryptionOn | HidReports.KeyInjected | HidReports.KeysExhausted) })
                {
                    device.Swipe(HidReports.Report0011(new[] { Track1, Track2, null }, Good, status, new byte[0], new byte[10], "", TripleDesKey));
                    Assert.Equal(ErrorCode.Failure, events.Next<DeviceErrorEventArgs>().ErrorCode);
                }
                Assert.Equal("2", msr.RetrieveStatistic("FailedReadCount"));
            }
        }

        private static byte[] Reply(byte[] challenge)
        {
            // XORs each challenge byte with the device key's characters in turn, wrapping after 8,
            // so byte 9 uses the key's second character.
            return challenge.Select((b, i) => (byte)(b ^ HidDevice.DeviceKey[i % HidDevice.DeviceKey.Length])).ToArray();
        }

        [Fact]
        public void SecurityLevelsSetTheCapabilitiesAndDeviceAuthenticationRuns()
        {
            // Security level 4 is expected to give required authentication, triple DES DUKPT
            // encryption and masking.
            using (var device = new HidDevice(HidReports.Length0011, securityLevel: 4))
            using (var msr = Start(device, "0011"))
            {
                var events = new Events(msr);
                Assert.Equal(DeviceAuthenticationLevel.Required, msr.CapDeviceAuthentication);
                Assert.Equal(EncryptionAlgorithm.TripleDeaDukpt, msr.CapDataEncryption);
                Assert.Equal(DeviceAuthenticationProtocol.ChallengeResponse, msr.DeviceAuthenticationProtocol);
                Assert.True(msr.CapTrackDataMasking);
                Assert.NotEqual("", msr.CapCardAuthentication);

                var wrong = Pos.Throws(() => msr.AuthenticateDevice(new byte[8]));
                // Eight zero bytes are a wrong response, expected as extended code 205 and counted
                // as a failed authentication.
                Assert.Equal(205, wrong.ErrorCodeExtended);
                Assert.Equal("1", msr.RetrieveStatistic("FailedDeviceAuthenticationCount"));

                // A fresh challenge answered correctly authenticates the device and raises status
                // 11, which must be taken before later events.
                msr.AuthenticateDevice(Reply(msr.RetrieveDeviceAuthenticationData()));
                Assert.True(msr.DeviceAuthenticated);
                Assert.Equal(11, events.Next<StatusUpdateEventArgs>().Status);

                // Clear tracks with one byte of card authentication data, which is expected to
                // count as good card authentication data.
                device.Swipe(HidReports.Report0011(new[] { Track1, Track2, null }, Good, 0, new byte[] { 1 }, null, "", null));
                // The swipe ends the authentication: status 12 comes ahead of the data event, so
                // Next must take them in that order.
                Assert.Equal(12, events.Next<StatusUpdateEventArgs>().Status);
                Assert.False(msr.DeviceAuthenticated);
                events.Next<DataEventArgs>();
                Assert.Equal("1", msr.RetrieveStatistic("GoodCardAuthenticationDataCount"));

                msr.AuthenticateDevice(Reply(msr.RetrieveDeviceAuthenticationData()));
                // Deauthentication answers a new challenge, not the one used for authenticating.
                msr.DeauthenticateDevice(Reply(msr.RetrieveDeviceAuthenticationData()));
                Assert.False(msr.DeviceAuthenticated);
            }

            using (var device = new HidDevice(HidReports.Length0011, securityLevel: 3))
            using (var msr = Start(device, "0011"))
                Assert.Equal(DeviceAuthenticationLevel.Optional, msr.CapDeviceAuthentication);

            using (var device = new HidDevice(HidReports.Length0011, securityLevel: 2))
            using (var msr = Start(device, "0011"))
            {
                Assert.Equal(EncryptionAlgorithm.None, msr.CapDataEncryption);
                // At level 2 authentication is not offered, so the call is Illegal.
                Assert.Equal(ErrorCode.Illegal, Pos.Throws(() => msr.AuthenticateDevice(new byte[8])).ErrorCode);
            }
        }

        [Fact]
        public void CommandsWorkAfterTheCapabilitiesWereReadBeforeEnabling()
        {
            using (var device = new HidDevice(HidReports.Length0011, securityLevel: 4))
            {
                // Create, Open and Claim are done by hand so that CapDeviceAuthentication is read
                // before DeviceEnabled is set; the commands are then expected to work anyway.
                var msr = Pos.Create<TelsaLioMsr>(DeviceType.Msr, @"HID\Vid_0801&Pid_0011", device.Path);
                msr.Open();
                using (msr)
                {
                    msr.Claim(0);
                    Assert.Equal(DeviceAuthenticationLevel.Required, msr.CapDeviceAuthentication);
                    msr.DeviceEnabled = true;
                    msr.AuthenticateDevice(Reply(msr.RetrieveDeviceAuthenticationData()));
                    Assert.True(msr.DeviceAuthenticated);
                }
            }
        }

        [Fact]
        public void DirectIOReachesTheReaderAndCheckHealthReadsTheSoftwareId()
        {
            using (var device = new HidDevice(HidReports.Length0011))
            using (var msr = Start(device, "0011"))
            {
                Assert.Equal(DeviceAuthenticationLevel.NotSupported, msr.CapDeviceAuthentication);
                // The byte array holding 0 and the string "00" are expected to give the same
                // answer, the HID_STANDIN_SOFTWARE_ID value. An int argument is refused as
                // Illegal.
                Assert.Equal("21042840A03", Text((byte[])msr.DirectIO(0, 0, new byte[] { 0 }).Object));
                Assert.Equal("21042840A03", Text((byte[])msr.DirectIO(0, 0, "00").Object));
                Assert.Equal(ErrorCode.Illegal, Pos.Throws(() => msr.DirectIO(0, 0, 5)).ErrorCode);
                Assert.Equal(ErrorCode.Failure, Pos.Throws(() => msr.DirectIO(99, 0, null)).ErrorCode);
                Assert.Equal("Health check OK.", msr.CheckHealth(HealthCheckLevel.Internal));
            }
        }

        [Fact]
        public void EnablingAMissingReaderFailsAsNoHardware()
        {
            // No pipe exists at this path, so enabling is expected to fail as NoHardware and leave
            // the device disabled.
            var msr = Pos.Create<TelsaLioMsr>(DeviceType.Msr, @"HID\Vid_0801&Pid_0002", "/nonexistent/reader");
            msr.Open();
            using (msr)
            {
                msr.Claim(0);
                var missing = Pos.Throws(() => msr.DeviceEnabled = true);
                Assert.Equal(ErrorCode.NoHardware, missing.ErrorCode);
                Assert.StartsWith("Error opening device TelsaLio Msr", missing.Message);
                Assert.False(msr.DeviceEnabled);
            }
        }

        [Fact]
        public void DisablingClosesTheReaderAndUnpluggingDisablesWithAnError()
        {
            byte[] report = HidReports.Report0002(new[] { Track1, Track2, null }, Good);
            using (var device = new HidDevice(HidReports.Length0002))
            using (var msr = Start(device, "0002"))
            {
                var events = new Events(msr);
                device.Swipe(report);
                events.Next<DataEventArgs>();
                msr.DeviceEnabled = false;
                // Disabling closes the reading end, so writing the next report to the pipe raises
                // IOException, and Unplug then disposes that writer.
                Assert.Throws<IOException>(() => device.Swipe(report));
                device.Unplug();

                msr.DeviceEnabled = true;
                msr.DataEventEnabled = true;
                // The writer is null again, so this Swipe reopens the pipe, which blocks until the
                // re-enabled service has its reading end open.
                device.Swipe(report);
                events.Next<DataEventArgs>();
                msr.DataEventEnabled = true;
                device.Unplug();
                // Closing the writer gives the service end of file. It is expected to raise
                // Failure and turn DeviceEnabled off within 2 s.
                Assert.Equal(ErrorCode.Failure, events.Next<DeviceErrorEventArgs>().ErrorCode);
                Assert.True(System.Threading.SpinWait.SpinUntil(() => !msr.DeviceEnabled, 2000));
            }
        }
    }
}
