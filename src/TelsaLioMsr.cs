/*
 * Implements a magnetic stripe reader service object on the POS for .NET MsrBasic base class.
 * Enabling the device opens a shared serial port for product ids 0x2250 and 0x0008, or a HID
 * reader for the other models, and both paths hand raw swipe bytes to OnCardSwipe. OnCardSwipe
 * wraps the bytes in a card-data object that picks a per-model report parser, updates statistics
 * and queues a data or error event. PreFireEvent then installs that event's card as _LastCard,
 * which the track and card-property getters read until it is cleared. For product 0x0011, the
 * security capabilities are read from the device once through ReadSecurityLevel, which also
 * creates the command object that authentication, DirectIO and the HID health check use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading;
using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;
using Microsoft.PointOfService.BasicServiceObjects;

namespace IxbeNia
{
    /// <summary>
    /// A POS for .NET Service Object for TelsaLio credit and debit card swipe readers.  It is intended
    /// for use with the 0002, 0011, and 2250 models.
    /// </summary>
    [ServiceObject(DeviceType.Msr, "TelsaLio Msr", "Service object for TelsaLio magnetic swipe readers", 1, 12)]
    [HardwareId(@"HID\Vid_0801&Pid_0002")]
    [HardwareId(@"HID\Vid_0801&Pid_0011")]
    [HardwareId(@"USB\Vid_0801&Pid_2250")]
    [HardwareId(@"USB\Vid_0801&Pid_0008")]
    public class TelsaLioMsr : MsrBasic
    {
        /// <summary>
        /// Only a real Dispose call (disposing true) on an opened device disables it and disposes
        /// the HID reader; a finalizer-driven call skips that block. base.Dispose sits in the
        /// finally so the base class is still cleaned up when disabling throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && State != ControlState.Closed)
                {
                    // This goes through the DeviceEnabled override, which closes the HID reader
                    // device and the serial port when the device is currently enabled; if it is
                    // already disabled, the setter does nothing.
                    DeviceEnabled = false;
                    if (reader != null) reader.Dispose();
                    // Clearing the field means any later use builds a fresh reader instead of
                    // touching the disposed one.
                    reader = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Close the port when the object is destroyed.
        /// </summary>
        ~TelsaLioMsr()
        {
            ClosePort();
        }

        public override MsrTracks CapWritableTracks
        {
            get
            {
                // VerifyState(false, false) in the library requires only that the device is open;
                // claim and enable are not needed for this getter.
                VerifyState(false, false);
                return _CapWritableTracks;
            }
        }
        /// <summary>
        /// Nothing in this class changes this from None, so the TracksToWrite setter accepts only
        /// None: for example, Track1 &amp; None is None, which differs from Track1 and is rejected.
        /// </summary>
        private MsrTracks _CapWritableTracks = MsrTracks.None;

        public override string CheckHealthText
        {
            get
            {
                VerifyState(false, false);
                return _CheckHealthText;
            }
        }
        /// <summary>
        /// Holds the text from the last CheckHealth call; it stays empty until CheckHealth runs,
        /// and ClearDeviceState resets it on Open.
        /// </summary>
        private string _CheckHealthText = "";

        public override bool DecodeData
        {
            get
            {
                VerifyState(false, false);
                return _DecodeData;
            }
            set
            {
                VerifyState(false, false);
                _DecodeData = value;
                // Turning decoding off also turns parsing off, because parsed fields depend on
                // decoded data; the ParseDecodeData setter enforces the same rule from the other
                // side.
                if (!_DecodeData) _ParseDecodeData = false;
            }
        }
        private bool _DecodeData = true;

        public override bool DeviceEnabled
        {
            get
            {
                return base.DeviceEnabled;
            }
            set
            {
                // The setter acts only on an actual change, so enabling twice or disabling a
                // disabled device does not reopen or close anything.
                if (value != base.DeviceEnabled)
                {
                    // The base flag is set before any port or reader is opened, so the catch block
                    // below has to reset it when opening fails.
                    base.DeviceEnabled = value;
                    if (value)
                    {
                        try
                        {
                            // These two product ids are the serial-port models; _port_DataReceived
                            // and the card-data constructor treat the same pair as text-based
                            // readers.
                            if (_ProductId == 0x2250 || _ProductId == 0x0008)
                            {
                                _port = MTUSBDetect.OpenSerialPort(_ProductId, DeviceInstanceId);
                                // The reply text has the word "Version" removed and is then
                                // trimmed; for example, a reply "Version 1.2 " is stored as "1.2".
                                // GetHardwareInfo hands this value out as the FirmwareRevision
                                // statistic.
                                _FirmwareRevision = MTUSBDetect.IssueCommandForText(_port, "VR");
                                if (_FirmwareRevision != null)
                                    _FirmwareRevision = _FirmwareRevision.Replace("Version", "").Trim();
                                // Only product 0x0008 is asked for a serial number, so on 0x2250
                                // _DeviceSerialNumber keeps its initial empty value.
                                if (_ProductId == 0x0008)
                                {
                                    _DeviceSerialNumber = MTUSBDetect.IssueCommandForText(_port, "SE");
                                    // The "SE=" prefix and surrounding whitespace are removed from
                                    // the reply before the value is stored.
                                    if (_DeviceSerialNumber != null)
                                        _DeviceSerialNumber = _DeviceSerialNumber.Replace("SE=", "").Trim();
                                }
                                // ClosePort later unregisters these same two delegates, so it must
                                // pass the same handler methods.
                                _port.SetDataCallback(true, _port_DataReceived);
                                _port.SetErrorCallback(true, _port_ErrorReceived);
                            }
                            else
                            {
                                // A reader may already exist because ReadSecurityLevel can create
                                // one before the device is enabled; reusing it keeps a single
                                // subscription to its thread-exception event.
                                if (reader == null)
                                {
                                    // Swipes on HID models arrive through OnCardSwipe as raw
                                    // report bytes, and background failures arrive through
                                    // reader_ThreadExceptionEvent.
                                    reader = new HidReader(base.DeviceName, base.DevicePath, new DataReadCallback(OnCardSwipe));
                                    reader.ThreadExceptionEvent += new HidReader.ThreadExceptionEventHandler(reader_ThreadExceptionEvent);
                                }
                                reader.OpenDevice();
                                // A command object made while reading the security level holds
                                // the handle of an earlier open, so it moves to the new one.
                                if (usbCommands != null)
                                    usbCommands = new MsrUsbCommands(reader.FileHandle);
                            }
                            // The state is set to Idle only after the port or reader has opened
                            // without an exception.
                            CommonProperties.State = ControlState.Idle;
                        }
                        catch (Exception ex)
                        {
                            // Enabling is rolled back on any failure, so the device never stays
                            // marked enabled without an open port or reader, and an opened serial
                            // port is closed. Errors that are already POS exceptions are rethrown
                            // unchanged, and all others are wrapped.
                            base.DeviceEnabled = false;
                            ClosePort();

                            if (ex is PosControlException) throw;

                            throw new PosControlException(Strings.IDS_UNABLE_TO_ENABLE_DEVICE, ErrorCode.Failure, ex);
                        }
                    }
                    else
                    {
                        // The reader object is only closed, not disposed, so enabling again
                        // reopens the same instance; Dispose is what releases it.
                        if (reader != null)
                            reader.CloseDevice();
                        ClosePort();
                    }
                }
            }
        }

        /// <summary>
        /// Closes the shared serial port, if one is open.
        /// </summary>
        private void ClosePort()
        {
            // The port is closed before its callbacks are removed, and the field is nulled
            // afterwards, so after the first call later calls find null and do nothing.
            if (_port != null)
            {
                _port.Close();
                _port.SetDataCallback(false, _port_DataReceived);
                _port.SetErrorCallback(false, _port_ErrorReceived);
                _port = null;
            }
        }

        /// <summary>
        /// A serial error is treated like an empty swipe: OnCardSwipe gets null, DataIsValid(null)
        /// is false, and so FailedReadCount is incremented and a DeviceErrorEvent is queued, unless
        /// the device is already in the Error state.
        /// </summary>
        private void _port_ErrorReceived()
        {
            OnCardSwipe(null);
        }

        /// <summary>
        /// Invoked when the serial port returns data from the reader.
        /// </summary>
        /// <param name="data">The text returned by the reader.</param>
        private void _port_DataReceived(string data)
        {
            // The try block catches any exception from filtering or converting the input, logs it
            // and queues a DeviceErrorEvent, so nothing is thrown back into the port's data
            // callback.
            try
            {
                // Empty or null text is dropped silently; it counts as neither a good read nor a
                // failed read.
                if (string.IsNullOrEmpty(data)) return;

                if (DeviceEnabled)
                {
                    // For product 0x0008, only lines that start with "M" count as card data. For
                    // 0x2250, any line that Shared.IsMicrData does not recognise is treated as
                    // card data. Everything else is ignored.
                    if ((_ProductId == 0x0008 && data.StartsWith("M", StringComparison.Ordinal)) ||
                        (_ProductId == 0x2250 && !Shared.IsMicrData(data)))
                    {
                        // This check is repeated in OnCardSwipe; here it stops the conversion from
                        // running at all while the device is in the Error state.
                        if (State == ControlState.Error)
                        {
                            Logger.Warn(DeviceName, "Input data ignored because device is in the Error state.");
                            return;
                        }

                        byte[] rawData;
                        if (_ProductId == 0x0008)
                        {
                            // The leading "M" is dropped. For example, the 7-character line
                            // "M%B123?" becomes the 6 bytes of "%B123?". The length is at least
                            // one here because the line started with "M".
                            rawData = new byte[data.Length - 1];
                            Encoding.ASCII.GetBytes(data, 1, rawData.Length, rawData, 0);
                        }
                        else
                            rawData = Encoding.ASCII.GetBytes(data);

                        // The bytes then follow the same path as a HID report, and
                        // TelsaLioCardData chooses the text parser for both serial product ids.
                        OnCardSwipe(rawData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(_ModelName, "Exception was thrown on DataReceived thread.  Message: " + ex.ToString());
                QueueEvent(new DeviceErrorEventArgs(
                    ErrorCode.Failure, 0, ErrorLocus.Input, ErrorResponse.Clear));
            }
        }

        /// <summary>
        /// This property indicates the number of bytes required to hold the largest card data encoded string this device can create. 
        /// </summary>
        public override int EncodingMaxLength
        {
            get
            {
                // This getter requires the device to be claimed and enabled, and it then returns 0
                // without asking the device.
                VerifyState(true, true);
                return 0;
            }
        }

        public override MsrErrorReporting ErrorReportingType
        {
            get
            {
                VerifyState(false, false);
                return _ErrorReportingType;
            }
            set
            {
                VerifyState(false, false);
                _ErrorReportingType = value;
            }
        }
        /// <summary>
        /// CardLevel is the default; with TrackLevel, OnCardSwipe packs a per-track error code into
        /// the extended error code instead of queuing a plain error.
        /// </summary>
        private MsrErrorReporting _ErrorReportingType = MsrErrorReporting.CardLevel;

        public override string ExpirationDate
        {
            get
            {
                VerifyState(false, false);
                // Parsed fields read as empty when no card is held or parsing is off; otherwise
                // the card's parser supplies the value, and an undetermined card type has no
                // parser and also gives "".
                if (_LastCard == null || !_ParseDecodeData) return "";

                return _LastCard.GetStringProperty("ExpirationDate");
            }
        }

        public override string FirstName
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return "";

                // Both the bank-card and the driver's-license parser fill FirstName, so the value
                // depends on which parser the card type selected.
                return _LastCard.GetStringProperty("FirstName");
            }
        }

        public override string MiddleInitial
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return "";

                // Only the bank-card parser sets a middle initial; the license parser returns ""
                // for this name.
                return _LastCard.GetStringProperty("MiddleInitial");
            }
        }

        public override bool ParseDecodeData
        {
            get
            {
                VerifyState(false, false);
                return _ParseDecodeData;
            }
            set
            {
                VerifyState(false, false);
                _ParseDecodeData = value;
                // Turning parsing on forces decoding on as well, which keeps the rule that parsing
                // implies decoding.
                if (_ParseDecodeData) _DecodeData = true;
            }
        }
        private bool _ParseDecodeData = true;

        public override string ServiceCode
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return "";

                // The service code is the three characters after the four-character expiration
                // field, taken from track 1 or, when that is missing, from track 2.
                return _LastCard.GetStringProperty("ServiceCode");
            }
        }

        public override string Suffix
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return "";

                // Both parsers may fill Suffix: the bank parser from a fourth space-separated name
                // token, and the license parser from the third "$"-separated name part.
                return _LastCard.GetStringProperty("Suffix");
            }
        }

        public override string Surname
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return "";

                // For bank cards the surname comes from the part before "/" in track 1, or from a
                // space-separated name; for license cards it comes from the first "$"-separated
                // part.
                return _LastCard.GetStringProperty("Surname");
            }
        }

        public override string Title
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return "";

                // Only the bank parser sets a title, from text after a "." in the given-name part,
                // for example "M.TTL" gives initial "M" and title "TTL".
                return _LastCard.GetStringProperty("Title");
            }
        }

        public override byte[] Track1Data
        {
            get
            {
                VerifyState(false, false);
                // Track data is held with its sentinels as read; _EmptyArray is returned when no
                // card has been installed.
                if (_LastCard == null) return _EmptyArray;

                // The card returns a clone, so a caller changing the returned bytes does not alter
                // the stored track, and Clear later zeroes only the stored copy.
                if (_TransmitSentinels) return _LastCard.Track1Data;

                // With sentinels off, the stored "%...?" or ";...?" framing is removed; for
                // example, "%B123?" is returned as "B123".
                return RemoveSentinels(_LastCard.Track1Data);
            }
        }

        public override byte[] Track1DiscretionaryData
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return _EmptyArray;

                // Only the bank parser has discretionary data; the license parser and an
                // undetermined card both give an empty array.
                return _LastCard.GetByteArrayProperty("Track1DiscretionaryData");
            }
        }

        public override byte[] Track2Data
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;

                if (_TransmitSentinels) return _LastCard.Track2Data;

                // Same sentinel handling as track 1; track 2 text is framed by ";" and "?".
                return RemoveSentinels(_LastCard.Track2Data);
            }
        }

        public override byte[] Track2DiscretionaryData
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null || !_ParseDecodeData) return _EmptyArray;

                // The track 2 discretionary data is everything after the expiration date and
                // service code in the part after "="; the bank parser stores it, and the license
                // parser returns an empty array for this name.
                return _LastCard.GetByteArrayProperty("Track2DiscretionaryData");
            }
        }

        public override byte[] Track3Data
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;

                if (_TransmitSentinels) return _LastCard.Track3Data;

                // Track 3 may be framed by either start sentinel, and RemoveSentinels strips "%"
                // or ";" alike when the last byte is "?".
                return RemoveSentinels(_LastCard.Track3Data);
            }
        }

        public override byte[] Track4Data
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;

                if (_TransmitSentinels) return _LastCard.Track4Data;

                return RemoveSentinels(_LastCard.Track4Data);
            }
        }

        public override byte[] Track1EncryptedData
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;

                // Encrypted track arrays are filled only when a 0x0011 report has encryption
                // enabled; in every other case they stay empty.
                return _LastCard.Track1EncryptedData;
            }
        }

        public override byte[] Track2EncryptedData
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;

                // The array length is rounded up to a multiple of 8 by NextMultipleOf8, so it can
                // be larger than the encrypted-length value reported below.
                return _LastCard.Track2EncryptedData;
            }
        }

        public override byte[] Track3EncryptedData
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;

                return _LastCard.Track3EncryptedData;
            }
        }

        public override byte[] Track4EncryptedData
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;

                return _LastCard.Track4EncryptedData;
            }
        }

        public override int Track1EncryptedDataLength
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return 0;

                // This length is a separate byte taken from the 0x0011 report, not the length of
                // the padded encrypted array.
                return _LastCard.Track1EncryptedDataLength;
            }
        }

        public override int Track2EncryptedDataLength
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return 0;

                // Reads zero whenever the last report carried no encrypted data for track 2.
                return _LastCard.Track2EncryptedDataLength;
            }
        }

        public override int Track3EncryptedDataLength
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return 0;

                return _LastCard.Track3EncryptedDataLength;
            }
        }

        public override int Track4EncryptedDataLength
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return 0;

                return _LastCard.Track4EncryptedDataLength;
            }
        }

        /// <summary>
        /// The tracks to read; defaults to tracks 1 through 3.
        /// </summary>
        public override MsrTracks TracksToRead
        {
            get
            {
                VerifyState(false, false);
                return _TracksToRead;
            }
            set
            {
                VerifyState(false, false);
                // The value must lie between Track1 alone and all four tracks combined, so None
                // (0) is rejected, as is any bit beyond Track4.
                if (value < MsrTracks.Track1 || value > (MsrTracks.Track1 | MsrTracks.Track2 | MsrTracks.Track3 | MsrTracks.Track4))
                    throw new PosControlException(
                        Strings.IDS_INVALID_TRACKSTOREAD, ErrorCode.Illegal);
                _TracksToRead = value;
            }
        }
        /// <summary>
        /// This default matches the reset in ClearDeviceState, which runs on every Open.
        /// </summary>
        private MsrTracks _TracksToRead = MsrTracks.Track1 | MsrTracks.Track2 | MsrTracks.Track3;

        public override MsrTracks TracksToWrite
        {
            get
            {
                VerifyState(false, false);
                return _TracksToWrite;
            }
            set
            {
                VerifyState(false, false);
                // This mask test rejects any track that is not in the writable set, which here is
                // always empty.
                if ((value & _CapWritableTracks) != value)
                    throw new PosControlException(
                        Strings.IDS_INVALID_TRACKSTOWRITE, ErrorCode.Illegal);
                _TracksToWrite = value;
            }
        }
        private MsrTracks _TracksToWrite = MsrTracks.None;

        public override bool TransmitSentinels
        {
            get
            {
                VerifyState(false, false);
                return _TransmitSentinels;
            }
            set
            {
                VerifyState(false, false);
                _TransmitSentinels = value;
            }
        }
        /// <summary>
        /// Off by default, so the track getters strip sentinels unless a caller turns this on.
        /// </summary>
        private bool _TransmitSentinels = false;

        #region Magneprint Protocol

        public override string CapCardAuthentication
        {
            get
            {
                VerifyState(false, false);

                // Every read of this capability calls ReadSecurityLevel. The device is queried
                // only the first time, but the capability fields are recomputed from the stored
                // level on each call.
                ReadSecurityLevel();

                return _CapCardAuthentication;
            }
        }
        private string _CapCardAuthentication = "";

        public override byte[] AdditionalSecurityInformation
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;
                // This returns the 10-byte DUKPT serial number copied from an encrypted 0x0011
                // report, and an empty array for other reports.
                return _LastCard.DUKPTSerialNumber;
            }
        }

        public override byte[] CardAuthenticationData
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return _EmptyArray;
                // The authentication bytes come from a 0x0011 report, padded to a multiple of 8;
                // other models leave the array empty.
                return _LastCard.CardAuthenticationData;
            }
        }

        public override int CardAuthenticationDataLength
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return 0;

                // This is the raw length byte from the report, which can be smaller than the
                // padded array returned by CardAuthenticationData.
                return _LastCard.CardAuthenticationDataLength;
            }
        }

        public override bool CapTrackDataMasking
        {
            get
            {
                VerifyState(false, false);

                // Masking is reported as supported only at security levels 3 and 4, or for product
                // 0x000E; SetSecurityLevelProperties sets the value.
                ReadSecurityLevel();

                return _CapTrackDataMasking;
            }
        }
        private bool _CapTrackDataMasking = false;

        public override EncryptionAlgorithm CapDataEncryption
        {
            get
            {
                VerifyState(false, false);

                // Reading this capability also sets DataEncryptionAlgorithm to the same value,
                // because SetSecurityLevelProperties assigns both together.
                ReadSecurityLevel();

                return _CapDataEncryption;
            }
        }
        private EncryptionAlgorithm _CapDataEncryption = EncryptionAlgorithm.None;

        public override DeviceAuthenticationLevel CapDeviceAuthentication
        {
            get
            {
                VerifyState(false, false);

                ReadSecurityLevel();

                return _CapDeviceAuthentication;
            }
        }
        private DeviceAuthenticationLevel _CapDeviceAuthentication = DeviceAuthenticationLevel.NotSupported;

        public override bool DeviceAuthenticated
        {
            get
            {
                // This getter requires only a claim, not an enabled device; the flag changes only
                // through SetDeviceAuthenticated.
                VerifyState(true, false);
                return _DeviceAuthenticated;
            }
        }
        private bool _DeviceAuthenticated = false;

        public override DeviceAuthenticationProtocol DeviceAuthenticationProtocol
        {
            get
            {
                VerifyState(false, false);

                ReadSecurityLevel();

                return _DeviceAuthenticationProtocol;
            }
        }
        private DeviceAuthenticationProtocol _DeviceAuthenticationProtocol = DeviceAuthenticationProtocol.None;

        public override void AuthenticateDevice(byte[] responseToken)
        {
            VerifyState(true, true);

            // Reading CapDeviceAuthentication runs ReadSecurityLevel, so for 0x0011 this check
            // also creates usbCommands before it is used below.
            if (CapDeviceAuthentication == DeviceAuthenticationLevel.NotSupported)
                throw new PosControlException(Strings.IDS_DEVICE_AUTHENTICATION_NOT_SUPPORTED,
                    ErrorCode.Illegal);
            // Authenticating twice is an Illegal call; the caller has to deauthenticate first.
            if (DeviceAuthenticated)
                throw new PosControlException(Strings.IDS_DEVICE_ALREADY_AUTHENTICATED, ErrorCode.Illegal);

            try
            {
                // The host's response token is sent as the reply to the device's challenge. A
                // failure increments FailedDeviceAuthenticationCount and is reported as Extended
                // error 205.
                usbCommands.IssueCommand(MsrUsbCommands.Command.ActivationChallengeReply, responseToken);
                IncrementStatistic("GoodDeviceAuthenticationCount");
            }
            catch (Exception ex)
            {
                IncrementStatistic("FailedDeviceAuthenticationCount");
                throw new PosControlException(Strings.IDS_DEVICE_AUTHENTICATION_REQUEST_FAILED,
                    ErrorCode.Extended, 205, ex);
            }

            // The device is marked authenticated only when the command did not throw;
            // SetDeviceAuthenticated also queues a status update for 0x0011 at level 3 or 4.
            SetDeviceAuthenticated(true);
        }

        public override void DeauthenticateDevice(byte[] responseToken)
        {
            VerifyState(true, true);

            if (CapDeviceAuthentication == DeviceAuthenticationLevel.NotSupported)
                throw new PosControlException(Strings.IDS_DEVICE_AUTHENTICATION_NOT_SUPPORTED,
                    ErrorCode.Illegal);
            // When the device is not authenticated, nothing is sent and no error is raised.
            if (!DeviceAuthenticated) return;//nothing to do

            try
            {
                // A failure here is reported with Extended error 206, so callers can tell it apart
                // from a failed authenticate (205).
                usbCommands.IssueCommand(MsrUsbCommands.Command.DeactivateAuthenticatedMode, responseToken);
            }
            catch (Exception ex)
            {
                throw new PosControlException(Strings.IDS_DEVICE_AUTHENTICATION_REQUEST_FAILED,
                    ErrorCode.Extended, 206, ex);
            }

            // Clearing the flag queues the matching status update when the model and security
            // level support device authentication.
            SetDeviceAuthenticated(false);
        }

        public override byte[] RetrieveDeviceAuthenticationData()
        {
            VerifyState(true, true);

            if (CapDeviceAuthentication == DeviceAuthenticationLevel.NotSupported)
                throw new PosControlException(Strings.IDS_DEVICE_AUTHENTICATION_NOT_SUPPORTED,
                    ErrorCode.Illegal);

            try
            {
                // GetBytes(120) sends the value 120 as two bytes, high byte first: {0x00, 0x78} on
                // a little-endian host. The device's reply, the challenge, is returned to the
                // caller unchanged.
                byte[] challengeCode = usbCommands.IssueCommand(
                    MsrUsbCommands.Command.ActivateAuthenticatedMode, GetBytes(120));
                IncrementStatistic("ChallengeRequestCount");
                return challengeCode;
            }
            catch (Exception ex)
            {
                throw new PosControlException(Strings.IDS_DEVICE_AUTHENTICATION_REQUEST_FAILED,
                    ErrorCode.Failure, ex);
            }
        }

        /// <summary>
        /// Converts a time value to its two bytes, most significant byte first.
        /// </summary>
        private static byte[] GetBytes(short time)
        {
            // BitConverter uses the host byte order, so the swap gives high byte first only on a
            // little-endian host: for example, 0x1234 gives {0x34, 0x12} and is swapped to {0x12,
            // 0x34}.
            byte[] bytes = BitConverter.GetBytes(time);
            byte first = bytes[0];
            bytes[0] = bytes[1];
            bytes[1] = first;
            return bytes;
        }

        /// <summary>
        /// Records the authentication state and reports changes for readers that support device authentication.
        /// </summary>
        private void SetDeviceAuthenticated(bool state)
        {
            // The state changes only for product 0x0011 above level 2, and only when it actually
            // flips, so repeated calls with the same value queue no event. OnCardSwipe calls this
            // with false on every swipe, so any swipe ends an authenticated state.
            if (_ProductId == 0x0011 && _SecurityLevel > 2 && state != _DeviceAuthenticated)
            {
                _DeviceAuthenticated = state;
                QueueEvent(new StatusUpdateEventArgs(state ? 11 : 12));
            }
        }

        public override EncryptionAlgorithm DataEncryptionAlgorithm
        {
            get
            {
                VerifyState(false, false);

                ReadSecurityLevel();

                return _DataEncryptionAlgorithm;
            }
            set
            {
                // Setting the algorithm requires a claim, and it reads the security level first so
                // that _CapDataEncryption is current before the comparison.
                VerifyState(true, false);

                ReadSecurityLevel();

                // Only the value equal to the capability is accepted: None at level 2 or on models
                // that are never queried, and TripleDeaDukpt at levels 3 and 4.
                if (value != _CapDataEncryption)
                    throw new PosControlException(Strings.IDS_INVALID_DATAENCRYPTIONALGORITHM,
                        ErrorCode.Illegal);

                _DataEncryptionAlgorithm = value;
            }
        }
        private EncryptionAlgorithm _DataEncryptionAlgorithm = EncryptionAlgorithm.None;

        /// <summary>
        /// Reads the security level from the reader once and updates the security capabilities.
        /// </summary>
        private void ReadSecurityLevel()
        {
            // A level of -1 means "not yet read", and only product 0x0011 is queried. After a
            // successful read the level holds 2, 3 or 4, so the device is not asked again.
            if (_ProductId == 0x0011 && _SecurityLevel == -1)
            {
                try
                {
                    if (reader == null)
                    {
                        reader = new HidReader(DeviceName, DevicePath, new DataReadCallback(OnCardSwipe));
                        reader.ThreadExceptionEvent += new HidReader.ThreadExceptionEventHandler(reader_ThreadExceptionEvent);
                    }

                    // The device is opened here only when it has no handle, which happens when the
                    // capability is read before enabling; an enabled reader is used as it is.
                    bool openedHere = false;
                    if (reader.FileHandle == null)
                    {
                        reader.OpenDevice();
                        openedHere = true;
                    }

                    try
                    {
                        // The command object reuses the reader's handle. It is first created here,
                        // so commands that use it need the security level to have been read first.
                        usbCommands = new MsrUsbCommands(reader.FileHandle);
                        byte[] level = usbCommands.IssueCommand(MsrUsbCommands.Command.SetSecurityLevel, null);
                        // Only a one-byte reply is accepted as the level; any other reply leaves
                        // -1, which the next check turns into an error.
                        if (level != null && level.Length == 1)
                            _SecurityLevel = level[0];

                        if (_SecurityLevel == -1)
                            throw new PosControlException(Strings.IDS_UNABLE_TO_READ_SECURITY_LEVEL, ErrorCode.Failure);
                        // Accepted levels are 2 to 4; for example, a reply of 1 or 5 throws the
                        // invalid-level error.
                        if (_SecurityLevel < 2 || _SecurityLevel > 4)
                            throw new PosControlException(Strings.IDS_INVALID_SECURITY_LEVEL, ErrorCode.Failure);
                    }
                    finally
                    {
                        // The device is closed only if this method opened it, so a reader that is
                        // already enabled keeps its handle.
                        if (openedHere)
                            reader.CloseDevice();
                    }
                }
                catch (Exception ex)
                {
                    // The method's own PosControlExceptions pass through unchanged; any other
                    // failure is reported as "unable to read security level" with Failure.
                    if (ex is PosControlException) throw;

                    throw new PosControlException(Strings.IDS_UNABLE_TO_READ_SECURITY_LEVEL, ErrorCode.Failure);
                }
            }

            // This runs on every call, even when the level is already known. It reassigns
            // _DataEncryptionAlgorithm, but the setter can only store the value assigned here, so
            // a value set earlier is not lost.
            SetSecurityLevelProperties();
        }

        /// <summary>
        /// Sets the security capabilities that belong to the reader's security level.
        /// </summary>
        private void SetSecurityLevelProperties()
        {
            // There are three tiers. Level 4, or product 0x000E, requires device authentication.
            // Level 3 makes it optional. Anything else, including level 2 and the -1 of models
            // that are never queried, such as 0x0002, turns every security feature off.
            if (_SecurityLevel == 4 || _ProductId == 0x000E)
            {
                _CapCardAuthentication = "MAGNEPRINT – VER 01";
                _CapDataEncryption = EncryptionAlgorithm.TripleDeaDukpt;
                _CapDeviceAuthentication = DeviceAuthenticationLevel.Required;
                _CapTrackDataMasking = true;
                _DataEncryptionAlgorithm = EncryptionAlgorithm.TripleDeaDukpt;
                _DeviceAuthenticationProtocol = DeviceAuthenticationProtocol.ChallengeResponse;
            }
            else if (_SecurityLevel == 3)
            {
                // Level 3 has the same encryption, masking and protocol as level 4; only the
                // device authentication requirement differs.
                _CapCardAuthentication = "MAGNEPRINT – VER 01";
                _CapDataEncryption = EncryptionAlgorithm.TripleDeaDukpt;
                _CapDeviceAuthentication = DeviceAuthenticationLevel.Optional;
                _CapTrackDataMasking = true;
                _DataEncryptionAlgorithm = EncryptionAlgorithm.TripleDeaDukpt;
                _DeviceAuthenticationProtocol = DeviceAuthenticationProtocol.ChallengeResponse;
            }
            else
            {
                _CapCardAuthentication = "";
                _CapDataEncryption = EncryptionAlgorithm.None;
                _CapDeviceAuthentication = DeviceAuthenticationLevel.NotSupported;
                _CapTrackDataMasking = false;
                _DataEncryptionAlgorithm = EncryptionAlgorithm.None;
                _DeviceAuthenticationProtocol = DeviceAuthenticationProtocol.None;
                // Only this tier clears the authenticated flag; at levels 3 and 4 the flag keeps
                // whatever state authentication left.
                _DeviceAuthenticated = false;
            }

            // These log lines are written on every capability read, because this method runs on
            // every call to ReadSecurityLevel.
            Logger.Info(DeviceName, "CapCardAuthentication: " + _CapCardAuthentication);
            Logger.Info(DeviceName, "CapDataEncryption: " + _CapDataEncryption.ToString());
            Logger.Info(DeviceName, "CapDeviceAuthentication: " + _CapDeviceAuthentication.ToString());
            Logger.Info(DeviceName, "CapTrackDataMasking: " + _CapTrackDataMasking.ToString());
            Logger.Info(DeviceName, "DataEncryptionAlgorithm: " + _DataEncryptionAlgorithm.ToString());
            Logger.Info(DeviceName, "DeviceAuthenticationProtocol: " + _DeviceAuthenticationProtocol.ToString());
            Logger.Info(DeviceName, "DeviceAuthenticated: " + _DeviceAuthenticated.ToString());
        }

        #endregion

        #region CardProperties

        /// <summary>
        /// Retrieves the named card property (data element) from the last card read.  The process for parsing device
        /// data into card properties is described using the CardPropertyList and CardTypeList properties.  Although UPOS
        /// supports setting this property, this service objects doesn't support writing the card data elements.
        /// </summary>
        /// <param name="name">The name of the card property as seen in the MsrCardProperties class.</param>
        /// <returns>The property value</returns>
        /// <exception cref="PosControlException">An invalid card property name is used</exception>
        public override string RetrieveCardProperty(string name)
        {
            // Requires a claim and parsing turned on; with parsing off, the call fails as Illegal
            // instead of returning empty text.
            VerifyState(true, false);
            if (!_ParseDecodeData)
                throw new PosControlException(Strings.IDS_PARSEDECODEDATA_FALSE, ErrorCode.Illegal);

            // The name must be in the current card's property list, compared without regard to
            // case. For example, "accountnumber" passes for a bank card, but it fails for a
            // license card because that list has no AccountNumber.
            if (!IsInList(name, CardPropertyList))
                throw new PosControlException(Strings.IDS_INVALID_CARD_PROPERTY_NAME, ErrorCode.Illegal);
            if (_LastCard == null) return "";
            return _LastCard.GetStringProperty(name);
        }

        private static bool IsInList(string name, ReadOnlyCollection<string> list)
        {
            // A null or empty list matches nothing, so with no card held every name is rejected.
            if (list == null || list.Count == 0)
                return false;
            foreach (string aString in list)
                if (string.Compare(name, aString, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            return false;
        }

        /// <summary>
        /// For bank cards, the ISO/ABA card properties; for AAMVA cards, the driver's license properties.
        /// This property will return an empty collection for all other cards.
        /// </summary>
        public override ReadOnlyCollection<string> CardPropertyList
        {
            get
            {
                VerifyState(false, false);
                // The list follows the detected card type of the last card; an undetermined type,
                // or no card, gives the empty list.
                if (_LastCard == null) return _CardPropertyListEmpty;
                if (_LastCard.CardType == CardEncodeType.AAMVA) return _CardPropertyListAamva;
                if (_LastCard.CardType == CardEncodeType.ISO_ABA) return _CardPropertyListBank;
                return _CardPropertyListEmpty;
            }
        }

        /// <summary>
        /// For this service object, this property is always "BANK" and "AAMVA".
        /// </summary>
        public override ReadOnlyCollection<string> CardTypeList
        {
            get
            {
                VerifyState(false, false);
                return _CardTypeList;
            }
        }
        /// <summary>
        /// These static read-only lists are shared by all instances. Each name in the bank and
        /// AAMVA lists has a matching branch in the GetStringProperty of the bank-card or license
        /// parser.
        /// </summary>
        private static ReadOnlyCollection<string> _CardTypeList = new List<string>(new string[] { "BANK", "AAMVA" }).AsReadOnly();
        private static ReadOnlyCollection<string> _CardPropertyListBank = new List<string>(new string[] { 
            "AccountNumber", "ExpirationDate", "FirstName", "MiddleInitial", "ServiceCode", "Suffix", "Surname", "Title" }).AsReadOnly();
        private static ReadOnlyCollection<string> _CardPropertyListAamva = new List<string>(new string[] { 
            "Address", "BirthDate", "Endorsements", "ExpirationDate", "EyeColor", "FirstName", "Gender", "HairColor", "Height", 
            "LicenseNumber", "PostalCode", "Restrictions", "State", "Suffix", "Surname", "Weight", "Class", "City" }).AsReadOnly();
        private static ReadOnlyCollection<string> _CardPropertyListEmpty = new List<string>().AsReadOnly();

        public override string CardType
        {
            get
            {
                VerifyState(false, false);
                if (_LastCard == null) return "";

                // The internal card-type enum is mapped to the card type names listed in
                // CardTypeList; other detected types map to "".
                if (_LastCard.CardType == CardEncodeType.ISO_ABA)
                    return "BANK";
                if (_LastCard.CardType == CardEncodeType.AAMVA)
                    return "AAMVA";

                return "";
            }
        }

        #endregion

        public override bool CapIso
        {
            get
            {
                VerifyState(false, false);
                // Returns a constant, with no query to the device.
                return true;
            }
        }
        /// <summary>
        /// Always returns false but does not cause an error
        /// </summary>
        public override bool CapJisOne
        {
            get
            {
                VerifyState(false, false);
                return false;
            }
        }
        /// <summary>
        /// Always returns false but does not cause an error
        /// </summary>
        public override bool CapJisTwo
        {
            get
            {
                VerifyState(false, false);
                return false;
            }
        }

        public override bool CapTransmitSentinels
        {
            get
            {
                VerifyState(false, false);
                // True because the track getters can return data either with or without sentinels,
                // depending on TransmitSentinels.
                return true;
            }
        }

        public override DirectIOData DirectIO(int command, int data, object obj)
        {
            // The command number is cast straight to an MsrUsbCommands.Command and the int data
            // argument is not used. The optional object supplies the command payload, either as a
            // byte array or as hex text.
            VerifyState(true, true);

            byte[] seedValue = null;
            if (obj != null)
            {
                if (obj is byte[])
                    seedValue = obj as byte[];
                else if (obj is string)
                    seedValue = ConvertHexStringToByteArray(obj as string);

                // An object of any other type leaves seedValue null and is rejected as Illegal; a
                // null object sends the command with no payload.
                if (seedValue == null)
                    throw new PosControlException(Strings.IDS_MSR_INVALID_DIRECTIO_PARAM, ErrorCode.Illegal);
            }

            try
            {
                // usbCommands is first created by ReadSecurityLevel, for example through a
                // capability getter, so that has to run before this call. Otherwise the resulting
                // exception is caught below and reported as Failure.
                byte[] outputData = usbCommands.IssueCommand((MsrUsbCommands.Command)command, seedValue);

                // The status is always 0, and the device's reply bytes are returned as the object.
                return new DirectIOData(0, outputData);
            }
            catch (Exception ex)
            {
                throw new PosControlException(Strings.IDS_DIRECTIO_FAILED, ErrorCode.Failure, ex);
            }
        }

        /// <summary>
        /// Converts a string of hexadecimal digit pairs into bytes.
        /// </summary>
        private static byte[] ConvertHexStringToByteArray(string hexString)
        {
            // Each pair of hex digits becomes one byte: for example, "0A1B" gives {0x0A, 0x1B}. An
            // odd length makes the last Substring throw, and a non-hex digit makes byte.Parse
            // throw.
            if (hexString == null) return null;

            List<byte> bytes = new List<byte>(hexString.Length / 2);
            for (int i = 0; i < hexString.Length; i += 2)
                bytes.Add(byte.Parse(hexString.Substring(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
            return bytes.ToArray();
        }

        /// <summary>
        /// Exposes the data element AccountNumber for ISO/ABA bank cards.  This property 
        /// will be equal to an empty string if a non-supported document type is read.  Check <see cref="Msr.CardType"/>.
        /// </summary>
        public override string AccountNumber
        {
            get
            {
                VerifyState(false, false);
                // The bank parser takes the account number from track 1 after the leading "B", and
                // falls back to the part before "=" in track 2 when track 1 gave none.
                if (_LastCard == null || !_ParseDecodeData) return "";

                return _LastCard.GetStringProperty("AccountNumber");
            }
        }

        protected override void PreFireEvent(DeviceErrorEventArgs posEvent)
        {
            // Runs just before the error event reaches the application. The previous card's arrays
            // are zeroed, and only a track-level error carries a card, so after a plain card-level
            // error no card is held.
            InternalClearInputProperties();

            TelsaLioDeviceErrorEventArgs args = posEvent as TelsaLioDeviceErrorEventArgs;
            if (args != null)
                _LastCard = args.CardData;
        }

        protected override void PreFireEvent(DataEventArgs posEvent)
        {
            // The last card is released before the new one is installed, so only one card's data
            // is held at a time, and the getters always show the card from the event just
            // delivered.
            InternalClearInputProperties();

            TelsaLioDataEventArgs dataArgs = posEvent as TelsaLioDataEventArgs;
            if (dataArgs != null)
                _LastCard = dataArgs.CardData;
        }

        public override string CheckHealth(HealthCheckLevel level)
        {
            // Requires the device to be claimed and enabled; the level argument does not change
            // what is checked.
            VerifyState(true, true);

            try
            {
                if (usbCommands != null)
                {
                    // On the HID path the device counts as healthy when the software id it returns
                    // contains at least one non-zero byte; an all-zero or null reply counts as a
                    // failure.
                    if (DataIsValid(usbCommands.GetUSBProperty(MsrUsbCommands.Property.SoftwareId)))
                        _CheckHealthText = Strings.IDS_HCHECK_SUCCESS;
                    else
                        _CheckHealthText = Strings.IDS_HCHECK_FAIL;
                }
                else if (_port != null)
                {
                    // On the serial path, only the absence of an exception matters; the reply text
                    // is discarded.
                    MTUSBDetect.IssueCommandForText(_port, "VR");
                    _CheckHealthText = Strings.IDS_HCHECK_SUCCESS;
                }
                else
                    _CheckHealthText = Strings.IDS_HCHECK_UNSUPPORTED;
            }
            catch (Exception ex)
            {
                // The failure text wraps the exception message, and it is also kept as
                // CheckHealthText.
                _CheckHealthText = string.Format(CultureInfo.InvariantCulture, Strings.IDS_HCHECK_FAIL_REASON, ex.Message);
            }

            return _CheckHealthText;
        }

        public override void Open()
        {
            base.Open();

            // Resetting the settings here means reopening the same instance starts from the
            // defaults again, not from the previous session's values.
            ClearDeviceState();

            SetStatisticValue("ManufacturerName", "TelsaLio, Inc.");
            SetStatisticValue("ManufactureDate", "2007-5-24");
            SetStatisticValue("MechanicalRevision", "1.0");
            SetStatisticValue("Interface", "USB");
            // These statistics are served by GetHardwareInfo when they are read, so they show the
            // field values at that moment, including values filled in later by Open or by
            // enabling.
            SetStatisticHandlers("SerialNumber", new GetStatistic(GetHardwareInfo), null);
            SetStatisticHandlers("FirmwareRevision", new GetStatistic(GetHardwareInfo), null);
            SetStatisticHandlers("ModelName", new GetStatistic(GetHardwareInfo), null);

            // Everything else branches on _ProductId, so it must be set here, before any enable,
            // swipe or capability read.
            _ProductId = Shared.GetProductId(this);
            _ModelName = Shared.GetModelName(_ProductId);
            _PartNumber = Shared.GetPartNumber(_ProductId);

            Logger.Info(DeviceName, "Product Id: " + _ProductId.ToString("X2", CultureInfo.InvariantCulture));
            Logger.Info(DeviceName, "Model Name: " + _ModelName);
            Logger.Info(DeviceName, "Part Number: " + _PartNumber);

            CommonProperties.DeviceDescription = _ModelName;

            // The PartNumber statistic is created before its handler is attached; the handler then
            // reads _PartNumber, which is set above.
            CreateStatistic("PartNumber", false);
            SetStatisticHandlers("PartNumber", new GetStatistic(GetHardwareInfo), null);
        }

        /// <summary>
        /// Releases the last card read.
        /// </summary>
        public override void ClearInputProperties()
        {
            // Requires a claim; the actual release, which zeroes the card's arrays and drops the
            // card, is shared with PreFireEvent.
            VerifyState(true, false);
            InternalClearInputProperties();
        }
        
        #region Private members

        //Data elements
        private TelsaLioCardData _LastCard = null;
        
        //Device configuration
        private const string _StatisticSecurityLevel = "Security Level";
        private string _ModelName = "";
        private string _PartNumber = "";
        /// <summary>
        /// -1 means the level has not been read; ReadSecurityLevel sets it, and only for product
        /// 0x0011.
        /// </summary>
        private int _SecurityLevel = -1;

        /// <summary>
        /// Non-null only while a serial-port model is enabled; CheckHealth uses it as the test for
        /// the serial path.
        /// </summary>
        private SharedSerialPort _port;
        /// <summary>
        /// Stays 0 until Open reads it from the device; every model-specific branch compares
        /// against this value.
        /// </summary>
        private int _ProductId = 0;

        HidReader reader;
        /// <summary>
        /// Created by ReadSecurityLevel around the reader's file handle; it stays null for models
        /// that never read a security level.
        /// </summary>
        MsrUsbCommands usbCommands;
        private string _DeviceSerialNumber = "";
        private string _FirmwareRevision = "";

        /// <summary>
        /// Clear the current object parameters.  Called when the device is opened.
        /// </summary>
        private void ClearDeviceState()
        {
            // These values repeat the field initializers so that a reopened instance behaves like
            // a new one; the security level and the product id are not reset here.
            _DecodeData = true;
            _ParseDecodeData = true;
            _TransmitSentinels = false;
            _ErrorReportingType = MsrErrorReporting.CardLevel;
            _TracksToRead = MsrTracks.Track1 | MsrTracks.Track2 | MsrTracks.Track3;
            _TracksToWrite = MsrTracks.None;
            _CheckHealthText = "";

            InternalClearInputProperties();
        }

        void reader_ThreadExceptionEvent(object sender, Exception e)
        {
            // The error event is queued first, and then the device is disabled, which closes the
            // reader and the port; an object that is already closed is left alone.
            QueueEvent(new DeviceErrorEventArgs(ErrorCode.Failure,
                0, ErrorLocus.Input, ErrorResponse.Clear));
            if (this.State != ControlState.Closed)
                DeviceEnabled = false;
        }

        /// <summary>
        /// Returns true if the array holds at least one non-zero byte.
        /// </summary>
        private static bool DataIsValid(byte[] data)
        {
            // For example, {0, 0, 0} and null both give false, while {0, 5} gives true; the whole
            // array is scanned, so an all-zero HID report counts as no data.
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                    if (data[i] != 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a copy of the track data without its start and end sentinels.
        /// </summary>
        private static byte[] RemoveSentinels(byte[] trackData)
        {
            // Sentinels are removed only when both ends match. For example, "%B1?" gives "B1",
            // ";12?" gives "12", and "%B1" comes back as an unchanged copy. "%?" gives an empty
            // array.
            if (trackData == null || trackData.Length == 0) return _EmptyArray;

            if ((trackData[0] == '%' || trackData[0] == ';') && trackData[trackData.Length - 1] == '?')
            {
                byte[] stripped = new byte[trackData.Length - 2];
                Array.Copy(trackData, 1, stripped, 0, stripped.Length);
                return stripped;
            }

            // A copy is returned even when nothing is stripped, so callers never hold the card's
            // own array.
            return trackData.Clone() as byte[];
        }

        /// <summary>
        /// Retrieves information about the Msr that doesn't change over the life of this service objects.
        /// </summary>
        /// <param name="name">"FirmwareRevision", "SerialNumber", "ModelName", "PartNumber", or "Security Level"</param>
        /// <returns>Non-changing device information</returns>
        private string GetHardwareInfo(string name)
        {
            // Unknown names fall through to "". The values are read at call time, so for example
            // FirmwareRevision is empty until a serial model has been enabled.
            if (name == "FirmwareRevision") return _FirmwareRevision;
            if (name == "SerialNumber") return _DeviceSerialNumber;
            if (name == "ModelName") return _ModelName;
            if (name == "PartNumber") return _PartNumber;
            if (name == _StatisticSecurityLevel)
                return _SecurityLevel.ToString(CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// Invoked when a card is swiped through the reader.
        /// </summary>
        /// <param name="data">The raw data returned from the device.</param>
        private void OnCardSwipe(byte[] data)
        {
            try
            {
                // Every swipe, even an invalid or failed one, ends device authentication for
                // models that track it.
                SetDeviceAuthenticated(false);

                // While the device is in the Error state, input is only logged: no event is queued
                // and no statistic changes.
                if (State == ControlState.Error)
                    Logger.Warn(DeviceName, "Input data ignored because device is in the Error state.");
                else if (!DataIsValid(data))
                {
                    IncrementStatistic("FailedReadCount");
                    Logger.Warn(DeviceName, "Returned data array is empty or null - ignoring it.");
                    QueueEvent(new DeviceErrorEventArgs(
                        ErrorCode.Failure, 0, ErrorLocus.Input, ErrorResponse.Clear));
                }
                else
                {
                    // The constructor picks a parser by product id and can throw for an unknown
                    // id, a wrong report size or a bad encryption status; the catch below counts
                    // any of these as a failed read.
                    TelsaLioCardData card = new TelsaLioCardData(_ProductId, data);
                    // Card-authentication statistics are kept only for 0x0011 at security level 3
                    // or 4, and for 0x000E.
                    if ((_ProductId == 0x0011 && _SecurityLevel > 2) ||
                        _ProductId == 0x000E)
                    {
                        if (card.MagnePrintSucceeded)
                            IncrementStatistic("GoodCardAuthenticationDataCount");
                        else
                            IncrementStatistic("FailedCardAuthenticationDataCount");
                    }

                    // Bit 0 of each decode status marks a failed track. Only when tracks 1 to 3
                    // all have it clear is the read good and a data event carrying the card
                    // queued.
                    if ((card.Track1DecodeStatus & 1) == 0 &&
                        (card.Track2DecodeStatus & 1) == 0 &&
                        (card.Track3DecodeStatus & 1) == 0)
                    {
                        IncrementStatistic("GoodReadCount");
                        QueueEvent(new TelsaLioDataEventArgs(card));
                    }
                    else
                    {
                        IncrementStatistic("FailedReadCount");
                        int extendedErrorCode = 0;
                        // With TrackLevel reporting, each failed track puts ErrorCode.Failure into
                        // its own byte: track 1 in the low byte, track 2 shifted by 8 and track 3
                        // by 16. For example, if only track 2 failed, the code is Failure << 8.
                        if (ErrorReportingType == MsrErrorReporting.TrackLevel)
                        {
                            int t1Status = 0;
                            int t2Status = 0;
                            int t3Status = 0;

                            if ((card.Track1DecodeStatus & 1) != 0)
                            {
                                t1Status = (int)ErrorCode.Failure;
                            }

                            if ((card.Track2DecodeStatus & 1) != 0)
                            {
                                t2Status = (int)ErrorCode.Failure;
                            }

                            if ((card.Track3DecodeStatus & 1) != 0)
                            {
                                t3Status = (int)ErrorCode.Failure;
                            }
                            extendedErrorCode = t1Status + (t2Status << 8) + (t3Status << 16);

                            // This error event carries the card, so PreFireEvent installs it, and
                            // the tracks that did read remain available to the application.
                            QueueEvent(new TelsaLioDeviceErrorEventArgs(extendedErrorCode, card));
                        }
                    else
                    {
                        // With CardLevel reporting, a plain error without card data is queued, so
                        // after it fires no card is held.
                        QueueEvent(new DeviceErrorEventArgs(
                            ErrorCode.Failure, 0, ErrorLocus.Input, ErrorResponse.Clear));
                    }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception in parsing or event creation is counted as a failed read and
                // reported as a plain input error with Clear as the response.
                IncrementStatistic("FailedReadCount");
                QueueEvent(new DeviceErrorEventArgs(
                    ErrorCode.Failure, 0, ErrorLocus.Input, ErrorResponse.Clear));
            }
        }

        private void InternalClearInputProperties()
        {
            // The card's arrays are zeroed before the reference is dropped; copies already handed
            // out by the getters are not affected.
            if (_LastCard != null)
            {
                _LastCard.Clear();
                _LastCard = null;
            }
        }

        /// <summary>
        /// Parses the raw UPOS DataEvent data into set of properties, tracks, and the magneprint result.
        /// </summary>
        private class TelsaLioCardData : DataParser
        {
            public bool MagnePrintCapable
            {
                // Marks the models that carry card-authentication data: the 0x0011 and 0x000E
                // product ids.
                get { return _ProductId == 0x0011 || _ProductId == 0x000E; }
            }

            /// <summary>
            /// Success means the authentication bytes hold at least one non-zero byte; an empty or
            /// all-zero array counts as failed.
            /// </summary>
            public bool MagnePrintSucceeded { get { return DataIsValid(_CardAuthenticationData); } }

            public CardEncodeType CardType { get { return _CardType; } }

            /// <summary>
            /// Every array getter returns a clone, so Clear zeroes only the stored copies, and
            /// callers cannot change the stored data.
            /// </summary>
            public byte[] DUKPTSerialNumber { get { return _DUKPTSerialNumber.Clone() as byte[]; } }
            public bool EncryptionEnabled { get { return _EncryptionEnabled; } }

            public byte[] CardAuthenticationData { get { return _CardAuthenticationData.Clone() as byte[]; } }
            public int CardAuthenticationDataLength { get { return _CardAuthenticationDataLength; } }
            public byte[] Track1Data { get { return _Track1Data.Clone() as byte[]; } }
            public int Track1DecodeStatus { get { return _Track1DecodeStatus; } }
            public byte[] Track2Data { get { return _Track2Data.Clone() as byte[]; } }
            public int Track2DecodeStatus { get { return _Track2DecodeStatus; } }
            public byte[] Track3Data { get { return _Track3Data.Clone() as byte[]; } }
            public int Track3DecodeStatus { get { return _Track3DecodeStatus; } }
            public byte[] Track4Data { get { return _Track4Data.Clone() as byte[]; } }
            public int Track4DecodeStatus { get { return _Track4DecodeStatus; } }
            public byte[] Track1EncryptedData { get { return _Track1EncryptedData.Clone() as byte[]; } }
            public byte[] Track2EncryptedData { get { return _Track2EncryptedData.Clone() as byte[]; } }
            public byte[] Track3EncryptedData { get { return _Track3EncryptedData.Clone() as byte[]; } }
            public byte[] Track4EncryptedData { get { return _Track4EncryptedData.Clone() as byte[]; } }
            public int TrackStatus
            {
                get
                {
                    // Packs the four track lengths into the bytes of one int for the DataEvent
                    // status. For example, lengths 10, 5, 0 and 0 give 10 + (5 << 8) = 1290.
                    return (_Track1Data.Length) +
                       ((_Track2Data.Length) << 8) +
                       ((_Track3Data.Length) << 16) +
                       ((_Track4Data.Length) << 24);
                }
            }
            public int Track1EncryptedDataLength { get { return _Track1EncryptedDataLength; } }
            public int Track2EncryptedDataLength { get { return _Track2EncryptedDataLength; } }
            public int Track3EncryptedDataLength { get { return _Track3EncryptedDataLength; } }
            public int Track4EncryptedDataLength { get { return _Track4EncryptedDataLength; } }

            /// <summary>
            /// Called to construct one of these objects when the data is returned from the device.
            /// </summary>
            /// <param name="productId"></param>
            /// <param name="rawCardData"></param>
            public TelsaLioCardData(int productId, byte[] rawCardData)
            {
                // A null report is rejected before any parsing, and the ArgumentNullException
                // reaches OnCardSwipe's catch block.
                if (rawCardData == null)
                    throw new ArgumentNullException("rawCardData");
                
                _ProductId = productId;
                switch (productId)
                {
                    // Products 0x0008 and 0x2250 send sentinel-framed text, so they share the text
                    // parser; the other two ids have their own fixed-layout report formats.
                    case 0x0008:
                    case 0x2250:
                        ParseCardData_2250(rawCardData);
                        break;
                    case 0x0002:
                        ParseCardData_0002(rawCardData);
                        break;
                    case 0x0011:
                        ParseCardData_0011(rawCardData);
                        break;
                    default:
                        // Any other id cannot be parsed, so the constructor throws and the swipe
                        // is counted as a failed read.
                        throw new ArgumentOutOfRangeException("productId", "Unknown product Id");
                }
            }

            /// <summary>
            /// Parses the sentinel-delimited track text returned by the serial-port readers.
            /// </summary>
            /// <param name="rawCardData"></param>
            private void ParseCardData_2250(byte[] rawCardData)
            {
                //Find the start sentinel and end sentinel indexes of each track
                int t1Start = -1;
                // Each index stays -1 until its sentinel is found, and -1 afterwards still means
                // the track was not found.
                int t1End = -1;
                int t2Start = -1;
                int t2End = -1;
                int t3Start = -1;
                int t3End = -1;

                // A "%" starts track 1 and a second "%" starts track 3. A ";" starts track 2 and a
                // second ";" starts track 3. A "?" closes the first open track. For example,
                // "%B1^X^2?;1=2?" gives track 1 at 0..7 and track 2 at 8..12.
                for (int i = 0; i < rawCardData.Length; i++)
                {
                    if (rawCardData[i] == '%')
                    {
                        if (t1Start == -1)
                            t1Start = i;
                        else if (t3Start == -1)
                            t3Start = i;
                    }

                    if (rawCardData[i] == '?')
                    {
                        if (t1Start != -1 && t1End == -1)
                            t1End = i;
                        else if (t2Start != -1 && t2End == -1)
                            t2End = i;
                        else
                            t3End = i;
                    }

                    if (rawCardData[i] == ';')
                    {
                        if (t2Start == -1)
                            t2Start = i;
                        else if (t3Start == -1)
                            t3Start = i;
                    }
                }

                //Copy the raw buffers based on results and set the "decode status"
                if (t1Start != -1 && t1End != -1)
                {
                    // Both sentinels are kept by counting the end index itself: for example, a
                    // track from 0 to 7 gives 8 bytes.
                    _Track1Data = new byte[t1End - t1Start + 1];
                    Array.Copy(rawCardData, t1Start, _Track1Data, 0, _Track1Data.Length);
                }
                else if (t1Start != -1)
                    _Track1DecodeStatus = 1;

                if (t2Start != -1 && t2End != -1)
                {
                    _Track2Data = new byte[t2End - t2Start + 1];
                    Array.Copy(rawCardData, t2Start, _Track2Data, 0, _Track2Data.Length);
                }
                else if (t2Start != -1)
                    _Track2DecodeStatus = 1;

                if (t3Start != -1 && t3End != -1)
                {
                    _Track3Data = new byte[t3End - t3Start + 1];
                    Array.Copy(rawCardData, t3Start, _Track3Data, 0, _Track3Data.Length);
                }
                else if (t3Start != -1)
                    _Track3DecodeStatus = 1;

                // This text gives no card type, so it is left undetermined, and ParseTrackData
                // then detects the type from the track contents.
                _CardType = CardEncodeType.Undertermined;
                ParseTrackData(_CardType, _Track1Data, _Track2Data, _Track3Data);
            }

            public void Clear()
            {
                // Clear zeroes the byte arrays in place rather than replacing them, so their
                // contents are wiped, and it resets the lengths and statuses to zero.
                _CardType = CardEncodeType.Undertermined;
                _Track1DecodeStatus = _Track2DecodeStatus = _Track3DecodeStatus = _Track4DecodeStatus = _CardAuthenticationDataLength = 0;
                ClearArray(_CardAuthenticationData);
                ClearArray(_ReaderEncryptionStatus);
                ClearArray(_DUKPTSerialNumber);
                ClearArray(_Track1Data);
                ClearArray(_Track2Data);
                ClearArray(_Track3Data);
                ClearArray(_Track4Data);
                ClearArray(_Track1EncryptedData);
                ClearArray(_Track2EncryptedData);
                ClearArray(_Track3EncryptedData);
                ClearArray(_Track4EncryptedData);
                _Track1EncryptedDataLength = _Track2EncryptedDataLength = 0;
                _Track3EncryptedDataLength = _Track4EncryptedDataLength = 0;
                _EncryptionEnabled = false;
                _DeviceSerialNumber = "";
            }

            private static void ClearArray(Array array)
            {
                if (array != null)
                {
                    Array.Clear(array, 0, array.Length);
                }
            }

            private static int NextMultipleOf8(byte val)
            {
                // Rounds up to the next multiple of 8: 0 gives 0, 1 gives 8, 8 gives 8, 9 gives
                // 16, and 255 gives 256.
                return ((val + 7) / 8) * 8;
            }

            /// <summary>
            /// Parses the fixed-layout report returned by the 0002 readers.
            /// </summary>
            /// <param name="rawCardData"></param>
            private void ParseCardData_0002(byte[] rawCardData)
            {
                // The report must be exactly 338 bytes. The three track areas start at 0x8, 0x76
                // and 0xE4, each 110 bytes long, and the last one ends at 338.
                if (rawCardData.Length != 338)
                    throw new ArgumentOutOfRangeException("rawCardData", Strings.IDS_INVALID_DATA_RETURNED);

                _EncryptionEnabled = false;
                _Track1DecodeStatus = rawCardData[0x1];
                _Track2DecodeStatus = rawCardData[0x2];
                _Track3DecodeStatus = rawCardData[0x3];
                // A track is copied only when its status byte is exactly 0; the length byte at
                // 0x4, 0x5 or 0x6 gives how many bytes to take.
                if (_Track1DecodeStatus == 0)
                {
                    _Track1Data = new byte[rawCardData[0x4]];
                    Array.Copy(rawCardData, 0x8, _Track1Data, 0, _Track1Data.Length);
                }

                if (_Track2DecodeStatus == 0)
                {
                    _Track2Data = new byte[rawCardData[0x5]];
                    Array.Copy(rawCardData, 0x76, _Track2Data, 0, _Track2Data.Length);
                }

                if (_Track3DecodeStatus == 0)
                {
                    _Track3Data = new byte[rawCardData[0x6]];
                    Array.Copy(rawCardData, 0xE4, _Track3Data, 0, _Track3Data.Length);
                }

                // The report's card-type byte is cast to the enum, and ParseTrackData then sets
                // _CardType again from the track contents.
                _CardType = (CardEncodeType)rawCardData[0x7];
                ParseTrackData(_CardType, _Track1Data, _Track2Data, _Track3Data);
            }

            /// <summary>
            /// Parses the fixed-layout report returned by the 0011 readers.
            /// </summary>
            /// <param name="rawCardData"></param>
            private void ParseCardData_0011(byte[] rawCardData)
            {
                // At least 857 bytes are required, because index 856, the authentication data
                // length, is the highest single offset read directly.
                if (rawCardData.Length < 857)
                    throw new ArgumentOutOfRangeException("rawCardData", Strings.IDS_INVALID_DATA_RETURNED);

                //Track Decode Status
                _Track1DecodeStatus = rawCardData[0x01];
                _Track2DecodeStatus = rawCardData[0x02];
                _Track3DecodeStatus = rawCardData[0x03];

                //Card Encode Type
                _CardType = (CardEncodeType)rawCardData[0x07];

                //MagnePrint
                _MagnePrintStatus = BitConverter.ToInt32(rawCardData, 345);
                // The length byte and the array size come from different offsets: the size is
                // rounded up to a multiple of 8 from the byte at 0x15D, and the data is copied
                // from 0x15E.
                _CardAuthenticationDataLength = rawCardData[856];
                _CardAuthenticationData = new byte[NextMultipleOf8(rawCardData[0x015D])];
                Array.Copy(rawCardData, 0x015E, _CardAuthenticationData, 0, _CardAuthenticationData.Length);

                //Various statuses and device serial number is only available when encryption is installed
                _DeviceSerialNumber = Encoding.ASCII.GetString(rawCardData, 0x01DE, 16).Trim();
                _ReaderEncryptionStatus = new byte[2];
                Array.Copy(rawCardData, 494, _ReaderEncryptionStatus, 0, _ReaderEncryptionStatus.Length);
                
                // Bit 0x4 of the second status byte selects the encrypted layout. In that layout,
                // bit 0x1 set throws the keys-exhausted error and bit 0x2 clear throws the
                // initial-key error, so such swipes become failed reads.
                if ((_ReaderEncryptionStatus[0x01] & 0x4) == 0x4)
                {
                    _EncryptionEnabled = true;
                    if ((_ReaderEncryptionStatus[0x01] & 0x1) != 0)
                    {
                        throw new PosControlException(
                            Strings.IDS_DUKPT_KEYS_EXHAUSTED, ErrorCode.Failure);
                    }
                    else if ((_ReaderEncryptionStatus[0x01] & 0x2) != 0x2)
                    {
                        throw new PosControlException(Strings.IDS_INITIAL_DUKPT_KEY_NOT_INJECTED, 
                            ErrorCode.Failure);
                    }

                    // Encrypted data is taken only for tracks whose status bit 0 is clear. The
                    // buffer is the length byte at 0x4, 0x5 or 0x6 rounded up to a multiple of 8,
                    // and the three areas start at 0x8, 0x78 and 0xE8.
                    if ((_Track1DecodeStatus & 1) == 0)
                    {
                        _Track1EncryptedDataLength = rawCardData[0x0355];
                        _Track1EncryptedData = new byte[NextMultipleOf8(rawCardData[0x0004])];
                        Array.Copy(rawCardData, 0x0008, _Track1EncryptedData, 0, _Track1EncryptedData.Length);
                    }

                    if ((_Track2DecodeStatus & 1) == 0)
                    {
                        _Track2EncryptedDataLength = rawCardData[0x0356];
                        _Track2EncryptedData = new byte[NextMultipleOf8(rawCardData[0x0005])];
                        Array.Copy(rawCardData, 0x0078, _Track2EncryptedData, 0, _Track2EncryptedData.Length);
                    }

                    if ((_Track3DecodeStatus & 1) == 0)
                    {
                        _Track3EncryptedDataLength = rawCardData[0x0357];
                        _Track3EncryptedData = new byte[NextMultipleOf8(rawCardData[0x0006])];
                        Array.Copy(rawCardData, 0x00E8, _Track3EncryptedData, 0, _Track3EncryptedData.Length);
                    }

                    // The unencrypted track copies in this layout use lengths at 0x1FA to 0x1FC
                    // and areas 112 bytes apart, starting at 0x1FD; they are copied whatever the
                    // decode status.
                    _Track1Data = new byte[rawCardData[0x01FA]];
                    Array.Copy(rawCardData, 0x01FD, _Track1Data, 0, _Track1Data.Length);

                    _Track2Data = new byte[rawCardData[0x01FB]];
                    Array.Copy(rawCardData, 0x026D, _Track2Data, 0, _Track2Data.Length);

                    _Track3Data = new byte[rawCardData[0x01FC]];
                    Array.Copy(rawCardData, 0x02DD, _Track3Data, 0, _Track3Data.Length);

                    // The 10 bytes at 0x1F0 become the DUKPT serial number, which
                    // AdditionalSecurityInformation returns.
                    _DUKPTSerialNumber = new byte[10];
                    Array.Copy(rawCardData, 0x01F0, _DUKPTSerialNumber, 0, _DUKPTSerialNumber.Length);
                }
                else
                {
                    _EncryptionEnabled = false;
                    // Without encryption, tracks are copied from the same areas as the encrypted
                    // layout, but only when their status byte is exactly 0.
                    if (_Track1DecodeStatus == 0)
                    {
                        _Track1Data = new byte[rawCardData[0x4]];
                        Array.Copy(rawCardData, 0x8, _Track1Data, 0, _Track1Data.Length);
                    }

                    if (_Track2DecodeStatus == 0)
                    {
                        _Track2Data = new byte[rawCardData[0x5]];
                        Array.Copy(rawCardData, 0x78, _Track2Data, 0, _Track2Data.Length);
                    }

                    if (_Track3DecodeStatus == 0)
                    {
                        _Track3Data = new byte[rawCardData[0x6]];
                        Array.Copy(rawCardData, 0xE8, _Track3Data, 0, _Track3Data.Length);
                    }
                }

                ParseTrackData(_CardType, _Track1Data, _Track2Data, _Track3Data);
            }

            private void ParseTrackData(CardEncodeType cardType, byte[] track1, byte[] track2, byte[] track3)
            {
                // The card type is decided from the contents: track 2 longer than 5 bytes with
                // "6360" after its first byte means AAMVA, and otherwise a track 1 whose second
                // byte is "B" means a bank card.
                if (track2 != null && track2.Length > 5 && Encoding.ASCII.GetString(track2).Substring(1, 4) == "6360")
                {//AAMVA
                    _CardType = CardEncodeType.AAMVA;
                    parser = new AAMVADataParser(track1, track2, track3);
                }
                else if (track1 != null && track1.Length > 1 && track1[1] == 'B')
                {//ISO
                    _CardType = CardEncodeType.ISO_ABA;
                    parser = new IsoDataParser(track1, track2);
                }
                else
                {
                    // When neither pattern matches, the parser is null, so GetStringProperty
                    // returns "" and GetByteArrayProperty returns an empty array.
                    _CardType = CardEncodeType.Undertermined;
                    parser = null;
                }
            }

            DataParser parser;//Parsing engine

            bool _EncryptionEnabled = false;//Card was encrypted
            CardEncodeType _CardType = CardEncodeType.Undertermined;//Type of ISO parsing
            int _CardAuthenticationDataLength;
            byte[] _CardAuthenticationData = new byte[0];
            int _MagnePrintStatus;//MagnePrint status
            byte[] _ReaderEncryptionStatus = new byte[0];
            string _DeviceSerialNumber = "";//Card Unit Serial Number (encrypted cards only)
            byte[] _DUKPTSerialNumber = new byte[0];//Encryption cards only

            byte[] _Track1Data = new byte[0];//Decoded data
            int _Track1DecodeStatus;
            byte[] _Track2Data = new byte[0];
            int _Track2DecodeStatus;
            byte[] _Track3Data = new byte[0];
            int _Track3DecodeStatus;
            byte[] _Track4Data = new byte[0];
            int _Track4DecodeStatus;

            byte[] _Track1EncryptedData = new byte[0];
            int _Track1EncryptedDataLength;
            byte[] _Track2EncryptedData = new byte[0];
            int _Track2EncryptedDataLength;
            byte[] _Track3EncryptedData = new byte[0];
            int _Track3EncryptedDataLength;
            byte[] _Track4EncryptedData = new byte[0];
            int _Track4EncryptedDataLength;
            private int _ProductId = 0;

            #region DataParser members

            public string GetStringProperty(string name)
            {
                // With no parser, every name reads as empty, and this is what gives an
                // undetermined card its empty fields.
                if (parser == null) return "";
                return parser.GetStringProperty(name);
            }

            public byte[] GetByteArrayProperty(string name)
            {
                if (parser == null) return _EmptyArray;
                return parser.GetByteArrayProperty(name);
            }

            #endregion
        }

        /// <summary>
        /// Both parsers answer these two name lookups, and each returns "" or an empty array for a
        /// name it does not hold.
        /// </summary>
        private interface DataParser
        {
            string GetStringProperty(string name);
            byte[] GetByteArrayProperty(string name);
        }

        /// <summary>
        /// The numeric values matter, because the 0x0002 and 0x0011 parsers cast a report byte
        /// straight to this enum.
        /// </summary>
        enum CardEncodeType
        {
            ISO_ABA = 0,
            AAMVA = 1,
            CADL = 2,
            Blank = 3,
            Other = 4,
            Undertermined = 5,
            None = 6
        }

        private class IsoDataParser : DataParser
        {
            /// <summary>
            /// Every field starts empty, so anything the tracks do not supply reads as "" or an
            /// empty array.
            /// </summary>
            string _AccountNumber = "";
            string _ExpirationDate = "";
            string _FirstName = "";
            string _MiddleInitial = "";
            string _ServiceCode = "";
            string _Suffix = "";
            string _Surname = "";
            string _Title = "";
            byte[] _Track1DiscretionaryData = new byte[0];
            byte[] _Track2DiscretionaryData = new byte[0];

            public IsoDataParser(byte[] rawTrack1Data, byte[] rawTrack2Data)
            {
                if (rawTrack1Data != null)
                {
                    // Whitespace is trimmed first and then NUL characters, and the "%...?" framing
                    // is removed only when both ends are present.
                    string track = Encoding.ASCII.GetString(rawTrack1Data).Trim().Trim((char)0x00);
                    if (track.StartsWith("%", StringComparison.Ordinal) &&
                        track.EndsWith("?", StringComparison.Ordinal))
                        track = track.Substring(1, track.Length - 2);

                    string[] pieces = track.Trim().Split("^".ToCharArray());
                    // A bank track 1 must split into exactly three "^" pieces, with the first
                    // starting with "B"; any other shape leaves all track 1 fields empty.
                    if (pieces.Length == 3 && pieces[0].Length > 0 && pieces[0][0] == 'B')
                    {//ISO
                        if (pieces[0].Length > 1)
                            _AccountNumber = pieces[0].Substring(1);

                        // Taking pieces[2] = "abcdefgh" as an example: the expiration is "abcd",
                        // the service code "efg" and the discretionary data "h"; each part is
                        // taken only when enough characters exist.
                        if (pieces[2].Length > 3)
                            _ExpirationDate = pieces[2].Substring(0, 4);
                        if (pieces[2].Length > 6)
                            _ServiceCode = pieces[2].Substring(4, 3);
                        if (pieces[2].Length > 7)
                            _Track1DiscretionaryData = StringToByteArray(pieces[2].Substring(7));

                        // A name with exactly one "/" is read as "surname/given names"; other
                        // shapes take the space-separated branch below.
                        string[] name = pieces[1].Trim().Split(@"/".ToCharArray());
                        string[] misc;

                        //ISO7811-2 names
                        if (name.Length == 2)
                        {
                            // For account numbers beginning with "59", the first three characters
                            // of the surname part are skipped; for example, "abcLAST" gives
                            // "LAST".
                            if (_AccountNumber.StartsWith(@"59", StringComparison.Ordinal))
                            {
                                //Find the first character that isn't the spanish prefix
                                if (name[0].Length > 2)
                                    _Surname = name[0].Substring(3).Trim();
                            }
                            else
                                _Surname = name[0].Trim();
                            // Given names split on spaces: "FIRST M.TTL" gives first name "FIRST",
                            // initial "M" and title "TTL"; "FIRST M" gives only the initial.
                            misc = name[1].Trim().Split(" ".ToCharArray());
                            if (misc != null && misc.Length > 0)
                                _FirstName = misc[0].Trim();
                            if (misc != null && misc.Length > 1)
                            {
                                string[] initialAndTitle = misc[1].Trim().Split(".".ToCharArray());
                                if (initialAndTitle.Length < 2)
                                    _MiddleInitial = misc[1].Trim();
                                else
                                {
                                    _MiddleInitial = initialAndTitle[0].Trim();
                                    _Title = initialAndTitle[1].Trim();
                                }
                            }
                        }
                        else
                        {
                            // Without "/", the tokens are read in order: "A B" gives first name A
                            // and surname B, and "A B C D" gives first name A, middle initial B,
                            // surname C and suffix D.
                            misc = pieces[1].Trim().Split(" ".ToCharArray());
                            if (misc.Length > 0)
                                _FirstName = misc[0].Trim();
                            if (misc.Length == 2)
                                _Surname = misc[1].Trim();
                            else if (misc.Length > 2)
                            {//There are more than two names in the name string
                                _MiddleInitial = misc[1].Trim();
                                _Surname = misc[2].Trim();
                                if (misc.Length > 3)
                                    _Suffix = misc[3].Trim();
                            }
                        }
                    }
                }

                if (rawTrack2Data != null)
                {
                    // Track 2 is trimmed and unframed the same way, with ";" as the start
                    // sentinel.
                    string track = Encoding.ASCII.GetString(rawTrack2Data).Trim().Trim((char)0x00);
                    if (track.StartsWith(";", StringComparison.Ordinal) &&
                        track.EndsWith("?", StringComparison.Ordinal))
                        track = track.Substring(1, track.Length - 2);

                    //Go crazy parsing the the data...
                    string[] pieces = track.Trim().Split(@"=".ToCharArray());
                    // Track 2 fills only the fields that track 1 left empty. For example,
                    // ";1234=abcdefgh?" gives account "1234", expiration "abcd" and service code
                    // "efg" when those are missing, while the discretionary data "h" is always
                    // taken from track 2.
                    if (pieces.Length == 2)
                    {
                        if (_AccountNumber.Length == 0)
                            _AccountNumber = pieces[0].Trim();

                        if (_ExpirationDate.Length == 0 && pieces[1].Length > 3)
                            _ExpirationDate = pieces[1].Substring(0, 4);
                        if (_ServiceCode.Length == 0 && pieces[1].Length > 6)
                            _ServiceCode = pieces[1].Substring(4, 3);
                        if (pieces[1].Length > 7)
                            _Track2DiscretionaryData = StringToByteArray(pieces[1].Substring(7));
                    }
                }
            }

            private static byte[] StringToByteArray(string source)
            {
                return Encoding.ASCII.GetBytes(source);
            }

            #region DataParser Members

            public string GetStringProperty(string name)
            {
                // Names are matched without regard to case; a name that is not a bank field
                // returns "".
                if (string.Compare(name, "AccountNumber", StringComparison.OrdinalIgnoreCase) == 0)
                    return _AccountNumber;
                if (string.Compare(name, "ExpirationDate", StringComparison.OrdinalIgnoreCase) == 0)
                    return _ExpirationDate;
                if (string.Compare(name, "FirstName", StringComparison.OrdinalIgnoreCase) == 0)
                    return _FirstName;
                if (string.Compare(name, "MiddleInitial", StringComparison.OrdinalIgnoreCase) == 0)
                    return _MiddleInitial;
                if (string.Compare(name, "ServiceCode", StringComparison.OrdinalIgnoreCase) == 0)
                    return _ServiceCode;
                if (string.Compare(name, "Suffix", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Suffix;
                if (string.Compare(name, "Surname", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Surname;
                if (string.Compare(name, "Title", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Title;
                return "";
            }

            public byte[] GetByteArrayProperty(string name)
            {
                // The discretionary arrays are returned as clones, so callers cannot alter the
                // parser's copy.
                if (string.Compare(name, "Track1DiscretionaryData", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (_Track1DiscretionaryData == null)
                        return _EmptyArray;
                    else
                        return _Track1DiscretionaryData.Clone() as byte[];
                }
                if (string.Compare(name, "Track2DiscretionaryData", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (_Track2DiscretionaryData == null)
                        return _EmptyArray;
                    else
                        return _Track2DiscretionaryData.Clone() as byte[];
                }
                return _EmptyArray;
            }

            #endregion
        }

        private class AAMVADataParser : DataParser
        {
            string _Address = "";
            string _BirthDate = "";
            string _City = "";
            string _Class = "";
            string _Endorsements = "";
            string _ExpirationDate = "";
            string _EyeColor = "";
            string _FirstName = "";
            string _Gender = "";
            string _HairColor = "";
            string _Height = "";
            string _LicenseNumber = "";
            string _PostalCode = "";
            string _Restrictions = "";
            string _State = "";
            string _Suffix = "";
            string _Surname = "";
            string _Weight = "";

            #region Parsing helpers

            /// <summary>
            /// Reads one field from the front of the text and shortens the text. With "ABC^DEF" and
            /// a limit of 13, it returns "ABC" and leaves "DEF". A 16-character text without "^"
            /// gives its first 13 characters. A "^" exactly at the limit counts as beyond it.
            /// </summary>
            private string GetNextSubString(ref string text, int maxLen)
            {
                string result = "";
                int index = text.IndexOf('^');

                if (index == -1 || index >= maxLen)
                {//No delimiter within the field
                    // When less text than the limit remains, the field takes all that is left and
                    // the text becomes empty.
                    if (maxLen > text.Length)
                    {//Format required a truncation of a substring and we only have
                        //part of a string left
                        result = text;
                        text = "";
                    }
                    else
                    {//We have a full string so take maxLen characters
                        result = text.Substring(0, maxLen);
                        text = text.Substring(maxLen);
                    }
                }
                else
                {
                    result = text.Substring(0, index);
                    text = text.Substring(index + 1);//+1 to trim the delimiter off
                }
                return result;
            }

            #endregion
            
            public AAMVADataParser(byte[] rawTrack1Data, byte[] rawTrack2Data, byte[] rawTrack3Data)
            {
                if (rawTrack1Data != null)
                {
                    string track = Encoding.ASCII.GetString(rawTrack1Data).Trim().Trim((char)0x00);
                    if (track.StartsWith("%") && track.EndsWith("?"))
                        track = track.Substring(1, track.Length - 2);
                    if (track.Length < 2)
                        return;
                    // Track 1 starts with a 2-character state, then a city of up to 13 characters,
                    // then a name of up to 35 in "surname$first$suffix" form. For example,
                    // "XXCITY^LAST$FIRST^ADDR^" gives state "XX", city "CITY", surname "LAST",
                    // first name "FIRST" and address "ADDR".
                    _State = track.Substring(0, 2);
                    track = track.Substring(2);
                    _City = GetNextSubString(ref track, 13);
                    string[] misc = (GetNextSubString(ref track, 35)).Split("$".ToCharArray());
                    if (misc.Length > 0)
                        _Surname = misc[0];
                    if (misc.Length > 1)
                        _FirstName = misc[1];
                    if (misc.Length > 2)
                        _Suffix = misc[2];
                    // Whatever remains becomes the address, after trailing spaces and then
                    // trailing "^" are removed.
                    _Address = track.TrimEnd(' ').TrimEnd('^');
                }

                if (rawTrack2Data != null)
                {
                    string track = Encoding.ASCII.GetString(rawTrack2Data).Trim().Trim((char)0x00);
                    if (track.StartsWith(";") && track.EndsWith("?"))
                        track = track.Substring(1, track.Length - 2);
                    //Go crazy parsing the the data...
                    string[] pieces = track.Trim().Split(@"=".ToCharArray());
                    if (pieces.Length > 1)
                    {
                        // The license number is the part before "=" without its first six
                        // characters.
                        _LicenseNumber = pieces[0].Substring(6);
                        if (pieces[1].Length > 3)
                        {
                            // Taking pieces[1] = "abcdefghijklmn" as an example: the expiration is
                            // "abcd", the birth date "efghijkl", and "mn", with any "^" trimmed,
                            // is appended to the license number.
                            _ExpirationDate = pieces[1].Substring(0, 4);
                            if (pieces[1].Length > 11)
                            {
                                _BirthDate = pieces[1].Substring(4, 8);
                                if (pieces[1].Length > 12)//Append extra chars to license number
                                    _LicenseNumber += pieces[1].Substring(12).Trim(new char[] { '^' });
                            }
                        }
                    }
                }

                if (rawTrack3Data != null)
                {
                    string track = Encoding.ASCII.GetString(rawTrack3Data).Trim().Trim((char)0x00);
                    if (track.StartsWith("%") && track.EndsWith("?"))
                        track = track.Substring(1, track.Length - 2);
                    // Track 3 uses fixed positions: postal code 2-12, class 13-14, restrictions
                    // 15-24, endorsements 25-28, gender 29, height 30-32, weight 33-35, hair 36-38
                    // and eyes 39-41. Each field is set only if the text extends past its last
                    // position, so a short track fills only the leading fields.
                    if (track.Length > 12)
                    {
                        _PostalCode = track.Substring(2, 11);
                        if (track.Length > 14)
                        {
                            _Class = track.Substring(13, 2);
                            if (track.Length > 24)
                            {
                                _Restrictions = track.Substring(15, 10);
                                if (track.Length > 28)
                                {
                                    _Endorsements = track.Substring(25, 4);
                                    if (track.Length > 29)
                                    {
                                        _Gender = track.Substring(29, 1);
                                        if (track.Length > 32)
                                        {
                                            _Height = track.Substring(30, 3);
                                            if (track.Length > 35)
                                            {
                                                _Weight = track.Substring(33, 3);
                                                if (track.Length > 38)
                                                {
                                                    _HairColor = track.Substring(36, 3);
                                                    if (track.Length > 41)
                                                        _EyeColor = track.Substring(39, 3);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            #region DataParser Members

            public string GetStringProperty(string name)
            {
                // Names are matched without regard to case; a name that is not a license field,
                // such as AccountNumber, returns "".
                if (string.Compare(name, "Address", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Address;
                if (string.Compare(name, "BirthDate", StringComparison.OrdinalIgnoreCase) == 0)
                    return _BirthDate;
                if (string.Compare(name, "City", StringComparison.OrdinalIgnoreCase) == 0)
                    return _City;
                if (string.Compare(name, "Class", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Class;
                if (string.Compare(name, "Endorsements", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Endorsements;
                if (string.Compare(name, "ExpirationDate", StringComparison.OrdinalIgnoreCase) == 0)
                    return _ExpirationDate;
                if (string.Compare(name, "EyeColor", StringComparison.OrdinalIgnoreCase) == 0)
                    return _EyeColor;
                if (string.Compare(name, "FirstName", StringComparison.OrdinalIgnoreCase) == 0)
                    return _FirstName;
                if (string.Compare(name, "Gender", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Gender;
                if (string.Compare(name, "HairColor", StringComparison.OrdinalIgnoreCase) == 0)
                    return _HairColor;
                if (string.Compare(name, "Height", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Height;
                if (string.Compare(name, "LicenseNumber", StringComparison.OrdinalIgnoreCase) == 0)
                    return _LicenseNumber;
                if (string.Compare(name, "PostalCode", StringComparison.OrdinalIgnoreCase) == 0)
                    return _PostalCode;
                if (string.Compare(name, "Restrictions", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Restrictions;
                if (string.Compare(name, "State", StringComparison.OrdinalIgnoreCase) == 0)
                    return _State;
                if (string.Compare(name, "Suffix", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Suffix;
                if (string.Compare(name, "Surname", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Surname;
                if (string.Compare(name, "Weight", StringComparison.OrdinalIgnoreCase) == 0)
                    return _Weight;

                return "";
            }

            public byte[] GetByteArrayProperty(string name)
            {
                // License cards have no byte-array fields, so every name gives the shared empty
                // array.
                return _EmptyArray;
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Data event that carries the parsed card data.
        /// </summary>
        private class TelsaLioDataEventArgs : DataEventArgs
        {
            /// <summary>
            /// The status passed to the base constructor is the packed track lengths. The null test
            /// in that argument keeps the base call from failing first, so the
            /// ArgumentNullException below is the error actually thrown.
            /// </summary>
            public TelsaLioDataEventArgs(TelsaLioCardData cardData)
                : base(cardData == null ? 0 : cardData.TrackStatus)
            {
                if (cardData == null)
                    throw new ArgumentNullException("cardData");
                _cardData = cardData;
            }
            public TelsaLioCardData CardData { get { return _cardData; } }

            TelsaLioCardData _cardData;
        }

        private class TelsaLioDeviceErrorEventArgs : DeviceErrorEventArgs
        {
            /// <summary>
            /// Track-level errors use ErrorCode.Extended with the packed per-track codes, Input
            /// locus and Clear response, and they carry the card so its readable tracks stay
            /// available after the event.
            /// </summary>
            public TelsaLioDeviceErrorEventArgs(int extendedErrorCode, TelsaLioCardData cardData)
                : base(ErrorCode.Extended, extendedErrorCode, ErrorLocus.Input, ErrorResponse.Clear)
            {
                if (cardData == null)
                    throw new ArgumentNullException("cardData");
                _cardData = cardData;
            }

            public TelsaLioCardData CardData { get { return _cardData; } }

            TelsaLioCardData _cardData;
        }

        /// <summary>
        /// One shared zero-length array is returned wherever there is no data; with no elements, it
        /// has nothing that a caller could overwrite.
        /// </summary>
        static byte[] _EmptyArray = new byte[0];

    }
}
