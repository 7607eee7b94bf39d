/*
 * Reads check MICR lines from a USB serial-style port and exposes their fields as POS for .NET
 * MICR properties. Enabling opens the port, queries firmware text and, for product id 8, a device
 * serial number, then registers the data and error callbacks. Each accepted data line goes through
 * PreDataParse, which queues either a data event carrying a TelsaLioCheckData or an error event.
 * The PreFireEvent overrides copy that parsed data into the property fields just before the event
 * is delivered and then wipe it from the event, so the properties hold only the fields of the most
 * recently fired event.
 */
using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;
using Microsoft.PointOfService.BasicServiceObjects;
using System;
using System.Globalization;
using Microsoft.PointOfService.ControlBase;

namespace IxbeNia
{
    [ServiceObject(DeviceType.Micr, "TelsaLio Micr", "Service object for TelsaLio Micr", 1, 11)]
    [HardwareId("USB\\Vid_0801&Pid_2250")]      //MICR
    [HardwareId("USB\\Vid_0801&Pid_0008")]      //Image+Micr
    public class TelsaLioMicr : MicrBasic
    {
        /// <summary>
        /// Check fields exposed through the MICR properties; PreFireEvent resets them to empty and
        /// Unknown, then fills them from the event's check data.
        /// </summary>
        private string _accountnumber = "";
        private string _amount = "";
        private string _banknumber = "";
        private string _epc = "";
        private string _serialnumber = "";
        private string _transitnumber = "";
        private CheckCountryCode _countrycode = CheckCountryCode.Unknown;
        private string _checkhealthtext = "";
        private string _rawdata = "";
        /// <summary>
        /// Set only while the device is enabled and null otherwise, which lets ClosePort be called
        /// repeatedly without effect.
        /// </summary>
        private SharedSerialPort _port;
        private CheckType _checktype;
        /// <summary>
        /// Filled by the DeviceEnabled setter, so until the first enable the statistics read
        /// through GetHardwareInfo return empty text; the device serial number is queried for
        /// product id 8 only.
        /// </summary>
        private string _FirmwareRevision = "";
        private string _DeviceSerialNumber = "";
        private int _ProductId;
        private string _ModelName = "";
        private string _PartNumber = "";

        /// <summary>
        /// Closes the port if it is still open when the object is finalized.
        /// </summary>
        ~TelsaLioMicr()
        {
            ClosePort();
        }

        /// <summary>
        /// Disabling through the DeviceEnabled setter closes the port; base.Dispose sits in finally
        /// so it still runs if disabling throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (State != ControlState.Closed))
                {
                    this.DeviceEnabled =false;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #region Service Method Overrides

        public override string CheckHealthText
        {
            get
            {
                VerifyState(false, false);
                return _checkhealthtext;
            }
        }

        /// <summary>
        /// Sends the "VR" command and reports success only if it returns without an exception; the
        /// resulting text is kept for CheckHealthText.
        /// </summary>
        public override string CheckHealth(HealthCheckLevel level)
        {
            VerifyState(true, true);
            try
            {
                MTUSBDetect.IssueCommandForText(_port, "VR");
                _checkhealthtext = Strings.IDS_HCHECK_SUCCESS;
            }

            catch (Exception)
            {
                _checkhealthtext = Strings.IDS_HCHECK_FAIL;
            }
            return _checkhealthtext;
        }

        /// <summary>
        /// Sends nothing to the device: the given data and object come straight back in the result.
        /// </summary>
        public override DirectIOData DirectIO(int command, int data, object obj)
        {
            VerifyState(false, false);
            return new DirectIOData(data, obj);
        }


        #endregion
        public override void Open()
        {   
            base.Open();
            _checkhealthtext = "";

            SetStatisticValue("ManufacturerName", "TelsaLio, Inc.");
            SetStatisticValue("ManufactureDate", "2007-05-23");
            SetStatisticValue("MechanicalRevision", "1.0");
            SetStatisticValue("Interface", "USB");

            // The product id selects the model name and part number, and later decides the serial
            // number query and how incoming lines are filtered and stripped.
            _ProductId = Shared.GetProductId(this);
            _ModelName = Shared.GetModelName(_ProductId);

            // NOTE:  Firmware version is set along with SerialNUmber in the DeviceEnabled property below.  
            CommonProperties.DeviceDescription  = _ModelName;

            // These statistics are read on demand through GetHardwareInfo, so values set later by
            // DeviceEnabled show up without updating the statistics.
            SetStatisticHandlers("SerialNumber", new GetStatistic(GetHardwareInfo), null);
            SetStatisticHandlers("FirmwareRevision", new GetStatistic(GetHardwareInfo), null);
            SetStatisticHandlers("ModelName", new GetStatistic(GetHardwareInfo), null);

            // PartNumber is created as a statistic here so a handler can be attached to it.
            _PartNumber = Shared.GetPartNumber(_ProductId);
            CreateStatistic("PartNumber", false);
            SetStatisticHandlers("PartNumber", new GetStatistic(GetHardwareInfo), null);

        }

        /// <summary>
        /// Returns the cached text for the four hardware statistics and empty text for any other
        /// name.
        /// </summary>
        private string GetHardwareInfo(string name)
        {
            if ("FirmwareRevision" == name)
            {
                return _FirmwareRevision;
            }
            else if ("SerialNumber" == name)
            {
                return _DeviceSerialNumber;
            }
            else if ("ModelName" == name)
            {
                return _ModelName;
            }
            else if ("PartNumber" == name)
            {
                return _PartNumber;
            }
            return "";
        }
        /// <summary>
        /// Closes the port, unregisters both callbacks and drops the reference; with no port open
        /// it does nothing.
        /// </summary>
        private void ClosePort()
        {
            if (_port != null)
            {
                _port.Close();
                _port.SetDataCallback(false, new SharedSerialDataReceivedCallback(_port_DataReceived));
                _port.SetErrorCallback(false, new SharedSerialErrorReceivedCallback(_port_ErrorReceived));
                _port = null;
            }
        }

        public override bool DeviceEnabled
        {
            get
            {
                return base.DeviceEnabled;
            }
            set
            {
                // Don't do anything if new and old value are the same
                if (value != base.DeviceEnabled)
                {
                    base.DeviceEnabled = value;
                    if (! value)
                    {
                        ClosePort();
                        return;
                    }

                    try
                    {
                        _port = MTUSBDetect.OpenSerialPort(_ProductId, DeviceInstanceId);

                        //Get the firmware version
                        _FirmwareRevision = MTUSBDetect.IssueCommandForText(_port, "VR");
                        if (_FirmwareRevision != null)
                        {
                            // Removes the word Version from the reply, e.g. "Version 1.23" becomes
                            // "1.23".
                            _FirmwareRevision = _FirmwareRevision.Replace( "Version","" ).Trim();
                        }

                        //Get the device serial number
                        //Only product id 8 supports device serial number
                        if ( _ProductId == 8)
                        {
                            _DeviceSerialNumber = MTUSBDetect.IssueCommandForText(_port, "SE");
                            if (_DeviceSerialNumber != null)
                            {
                                // Removes the "SE=" prefix, e.g. "SE=12345" becomes "12345".
                                _DeviceSerialNumber = _DeviceSerialNumber.Replace("SE=","").Trim();
                            }
                        }

                        // Callbacks are registered only after both queries have returned.
                        _port.SetDataCallback(true, new SharedSerialDataReceivedCallback(_port_DataReceived));
                        _port.SetErrorCallback(true, new SharedSerialErrorReceivedCallback(_port_ErrorReceived));
                    }
                    catch (Exception ex)
                    {
                        // fire an error event for any exception.  
                        base.DeviceEnabled = false;
                        // Rolls back the enable, then lets POS exceptions pass through unchanged
                        // and wraps any other as a Failure.
                        ClosePort();
                        if (ex is PosControlException)
                            throw;

                        throw new PosControlException(Strings.IDS_UNABLE_TO_ENABLE_DEVICE, ErrorCode.Failure, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the port's data callback; any exception here is logged and turned into extended
        /// error event 204 instead of escaping.
        /// </summary>
        private void _port_DataReceived(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                    return;

                // Lines arriving while disabled are dropped. Because && binds before ||, product 8
                // needs a line starting with "C" but not "CNO MICR" (any case), and product 8784
                // needs Shared.IsMicrData to accept it; all other lines and products are ignored.
                if (DeviceEnabled)
                {
                    //The image Micr returns extra prefix.  
                    if (_ProductId == 8 && 
                        data.StartsWith("C", StringComparison.Ordinal) && !data.StartsWith("CNO MICR", StringComparison.OrdinalIgnoreCase)
                        ||
                        _ProductId == 8784 && Shared.IsMicrData(data))
                    {
                        // Input is discarded while the control is in the Error state, with a
                        // warning logged.
                        if (State == ControlState.Error)
                        {
                            Logger.Warn(DeviceName, "Input data ignored because device is in the Error state.");
                            return;
                        }

                        if (_ProductId == 8)
                        {
                            // Strips the leading "C" that product 8 lines carry, e.g.
                            // "Ct123...a/00" becomes "t123...a/00".
                            data = data.Substring(1);
                        }

                        PreDataParse(data);
                    }
               }
            }
            catch (Exception ex)
            {
                Logger.Warn(_ModelName, "Exception was thrown on DataReceived thread.  Message: " + ex.ToString());
                QueueEvent(new DeviceErrorEventArgs(ErrorCode.Extended, 204, ErrorLocus.Input, ErrorResponse.Clear));
            }
        }


        /// <summary>
        /// Port errors only raise the FailedReadCount statistic; no event is queued.
        /// </summary>
        private void _port_ErrorReceived()
        {
            IncrementStatistic("FailedReadCount");
        }

        /// <summary>
        /// Clears first so an event without check data leaves all properties empty; the check data
        /// is copied, then wiped in finally so the event object keeps none of it afterwards.
        /// </summary>
        protected override void PreFireEvent(DataEventArgs posEvent)
        {
            InternalClearInputProperties();
            TelsaLioDataEventArgs args = posEvent as TelsaLioDataEventArgs;
            if (args != null)
            {
                try
                {
                    ProcessCheckData(args.CheckData);
                }
                finally
                {
                    args.ClearCheckData();
                }
            }
        }

        /// <summary>
        /// Works like the data overload; plain DeviceErrorEventArgs, such as the 204 errors, carry
        /// no check data and leave the properties cleared.
        /// </summary>
        protected override void PreFireEvent(DeviceErrorEventArgs posEvent)
        {
            InternalClearInputProperties();
            TelsaLioErrorEventArgs args = posEvent as TelsaLioErrorEventArgs;
            if (args != null)
            {
                try
                {
                    ProcessCheckData(args.CheckData);
                }
                finally
                {
                    args.ClearCheckData();
                }
            }
        }

        private void ProcessCheckData(TelsaLioCheckData data)
        {
            _checktype = data.CheckType;
            _accountnumber = data.AccountNumber;
            _amount = data.Amount;
            _banknumber = data.BankNumber;
            _epc = data.Epc;
            _serialnumber = data.SerialNumber;
            _transitnumber = data.TransitNumber;
            _countrycode = data.CountryCode;
            _rawdata = data.RawData;
        }

        private void InternalClearInputProperties()
        {
            _checktype = CheckType.Unknown;
            _accountnumber = "";
            _amount = "";
            _banknumber = "";
            _epc = "";
            _serialnumber = "";
            _transitnumber = "";
            _countrycode = CheckCountryCode.Unknown;
            _rawdata = "";
        }

        private void PreDataParse(string data)
        {
            // The status is the text after the first '/'; with no '/' IndexOf gives -1 and the
            // whole line is taken.
            string quality = data.Substring(data.IndexOf('/') + 1);
            // Parsing here only throws on non-numeric status text, which the caller's catch turns
            // into error 204; the switch compares the text itself, so "1" and "01" are different
            // statuses.
            int.Parse(quality, CultureInfo.InvariantCulture);

            #region Set Errors
            // Statuses 01, 04, 05 and 07 count as failed reads and end here: 01 queues a bare
            // error 204, while the others queue error 203 with the parsed check data attached.
            switch (quality)
            {
                case "01":
                    IncrementStatistic("FailedReadCount");
                    QueueEvent(new DeviceErrorEventArgs(ErrorCode.Extended, 204, ErrorLocus.Input, ErrorResponse.Clear));
                    return;
                case "04":
                    IncrementStatistic("FailedReadCount");
                    QueueEvent(new TelsaLioErrorEventArgs(new TelsaLioCheckData(data), 203));
                    return;
                case "05":
                    IncrementStatistic("FailedReadCount");
                    QueueEvent(new TelsaLioErrorEventArgs(new TelsaLioCheckData(data), 203));
                    return;
                case "07":
                    IncrementStatistic("FailedReadCount");
                    QueueEvent(new TelsaLioErrorEventArgs(new TelsaLioCheckData(data), 203));
                    return;
                // else, pass on to standard error handler
            }
            #endregion

            // Any other status is parsed fully: a complete parse queues a data event and counts a
            // good read, otherwise error 203 carries the partial data and a parse failure is
            // counted.
            TelsaLioCheckData checkData = new TelsaLioCheckData(data);
            if (checkData.Parsed)
            {
                QueueEvent(new TelsaLioDataEventArgs(checkData));
                IncrementStatistic("GoodReadCount");
            }
            else
            {
                QueueEvent(new TelsaLioErrorEventArgs(checkData, 203));
                IncrementStatistic("FailedDataParseCount");
            }
        }

        public override string AccountNumber
        {
            get { return _accountnumber; }
        }

        public override string Amount
        {
            get { return _amount; }
        }

        public override string BankNumber
        {
            get { return _banknumber; }
        }

        public override void BeginInsertion(int timeout)
        {
        }

        public override void BeginRemoval(int timeout)
        {
        }

        public override bool CapValidationDevice
        {
            get { return false; }
        }

        public override CheckType CheckType
        {
            get { return _checktype; }
        }

        public override CheckCountryCode CountryCode
        {
            get { return _countrycode; }
        }

        public override void EndInsertion()
        {
        }

        public override void EndRemoval()
        {
        }

        public override string Epc
        {
            get { return _epc; }
        }

        public override string RawData
        {
            get { return _rawdata; }
        }

        public override string SerialNumber
        {
            get { return _serialnumber; }
        }

        public override string TransitNumber
        {
            get { return _transitnumber; }
        }

        #region Data Event Classes

        /// <summary>
        /// Data event with status 0 that carries one parsed check until PreFireEvent consumes it;
        /// null check data is refused.
        /// </summary>
        class TelsaLioDataEventArgs : DataEventArgs
        {
            private TelsaLioCheckData _checkData;

            public TelsaLioDataEventArgs(TelsaLioCheckData checkData)
                :base(0)
            {
                if (checkData == null)
                    throw new ArgumentNullException("checkData");
                _checkData = checkData;
            }

            public void ClearCheckData()
            {
                if (_checkData != null)
                {
                    _checkData.Clear();
                    _checkData = null;
                }
            }
		    public TelsaLioCheckData CheckData => _checkData;
	    }

        /// <summary>
        /// Extended error event with Input locus and Clear response that carries the check data,
        /// possibly partial, into PreFireEvent.
        /// </summary>
        class TelsaLioErrorEventArgs : DeviceErrorEventArgs
        {
            private TelsaLioCheckData _checkData;

            public TelsaLioErrorEventArgs(TelsaLioCheckData checkData, int errorCodeExtended)
                :base(ErrorCode.Extended, errorCodeExtended, ErrorLocus.Input, ErrorResponse.Clear)
            {
                if (checkData == null)
                    throw new ArgumentNullException("checkData");
                _checkData = checkData;
            }

            public void ClearCheckData()
            {
                if (_checkData != null)
                {
                    _checkData.Clear();
                    _checkData = null;
                }
            }
		    public TelsaLioCheckData CheckData => _checkData;
	    }

        /// <summary>
        /// Parses one MICR line in its constructor. Parsed starts true and each missing part clears
        /// it; only an unknown leading character stops parsing early.
        /// </summary>
        class TelsaLioCheckData
        {
            private CheckType _checktype;
            private string _accountnumber;
            private string _amount;
            private string _banknumber;
            private string _epc;
            private string _serialnumber;
            private string _transitnumber;
            private CheckCountryCode _countrycode;
            private string _rawdata;

            public bool Parsed => _parsed;

		    private bool _parsed = true;

            public TelsaLioCheckData(string data)
            {
                _checktype = CheckType.Unknown;
                _accountnumber = "";
                _amount = "";
                _banknumber = "";
                _countrycode = CheckCountryCode.Unknown;
                _epc = "";
                _serialnumber = "";
                _transitnumber = "";

                //country code
                int slash = data.IndexOf('/');
                // The status after the '/' selects the country: "09" Mexico, "08" Canada, anything
                // else USA.
                string status = data.Substring(slash+1);
                switch(status)
                {
	                case "09":
                        _countrycode = CheckCountryCode.Mexico;
		                break;
	                case "08":
		                _countrycode = CheckCountryCode.Canada;
		                break;
	                default:
		                _countrycode = CheckCountryCode.Usa;
                        break;
                }

                // The text before the '/', with each 'd' turned into '-', becomes both the raw
                // data and the text parsed below; a line without '/' makes Substring throw, which
                // the data callback reports as error 204.
                data = data.Substring(0, slash).Replace('d', '-').Trim();
                _rawdata = data;
                #region Checktype
                // The first character sets the type: 't' personal, 'o' business; anything else
                // returns with Parsed false and every field empty except country and raw data.
                if (data.StartsWith("t", StringComparison.Ordinal))
                {
                    _checktype = CheckType.Personal;
                }
                else if (data.StartsWith("o", StringComparison.Ordinal))
                {
                    _checktype = CheckType.Business;
                }
                else
                {
                    _parsed = false;
                    return;
                }
                #endregion

                #region transit and bank numbers

                // The transit number lies between the first two 't' characters; without that pair
                // Parsed is cleared.
                int t1 = data.IndexOf('t', 0);
                int t2 = -1;
                if (t1 >= 0)
                {
                    t2 = data.IndexOf('t', t1+1);
                    if (t2 > t1)
                    {
                        _transitnumber = data.Substring(t1+1, t2-t1-1);
                        // Bank number is set only for a 9-character transit. USA "123456789" gives
                        // "5678" (characters 4 to 7); Canadian "12345d678", already "12345-678",
                        // gives "678" after the dash, and with no dash the whole transit.
                        if (_transitnumber.Length == 9)
                        {
                            _transitnumber = data.Substring(t1 + 1, t2 - t1 - 1);
                            if (_countrycode == CheckCountryCode.Canada)
                            {
                                int pos = _transitnumber.IndexOf('-');
                                _banknumber = _transitnumber.Substring(pos + 1);
                            }
                            else
                            {
                                _banknumber = _transitnumber.Substring(4, 4);
                            }
                        }
                    }
                    else
                    {
                        _parsed = false;
                    }
                }
                else
                {
                    _parsed = false;
                }
                #endregion

                #region epc

                // The EPC is the single digit just before the first 't'. A personal line starts
                // with 't', so only a business line can have one, e.g. "o100o5t123456789t..."
                // gives "5".
                if (t1 > 0
                    && data[t1 - 1] >= '0'
                    && data[t1 - 1] <= '9')
                {
                    _epc = data.Substring(t1 - 1, 1);
                }
                #endregion

                #region amount

                // The amount is the text between the first two 'a' characters, trimmed. A single
                // 'a' leaves it empty and Parsed false.
                int a1 = data.IndexOf('a');
                // a1 can never be 0 because the line starts with 't' or 'o'; with no 'a' at all
                // the amount stays empty and Parsed is unaffected.
                if (a1 > 0)
                {
                    int a2 = data.IndexOf('a', a1 + 1);
                    if (a2 > a1)
                        _amount = data.Substring(a1 + 1, a2 - a1 - 1).Trim();
                    else
                        _parsed = false;
                }
                #endregion

                #region account and serial

                // The account runs from after the second 't' to the next 'o'; with no such 'o',
                // account and personal serial number stay empty and Parsed is false. A personal
                // serial number ends at the amount, or at the end of the line when there is none.
                int first = t2 + 1;             //check account number 
                // With no second 't', t2 is -1 and the account search starts at index 0.
                int last;

                if (a1 > 0)
                    last = a1;
                else
                    last = data.Length;

                // Example: for "t123456789t1234567o1001a0000012345a", first is 11 and o1 is 18,
                // giving account "1234567", serial "1001" and amount "0000012345".
                int o1 = data.IndexOf('o', first);
                if (o1 >= 0)
                    _accountnumber = data.Substring(first, o1 - first).Trim();
                else
                    _parsed = false;
                if (_checktype == CheckType.Personal)       // serial number must be filled out
                {
                    // Requiring o1 + 1 < last skips an empty or reversed range.
                    if (o1 >= 0 && o1 + 1 < last)
                    {
                        _serialnumber = data.Substring(o1 + 1, last - o1 - 1).Trim();
                    }
                }
                else       // and must not be filled out on type 2 check.
                {
                    // A business serial lies between the first two 'o' characters, the first being
                    // the leading one, e.g. "o100o5t..." gives "100".
                    first = data.IndexOf('o');
                    last = data.IndexOf('o', first + 1);

                    if (first >= 0 && last > first)
                    {
                        _serialnumber = data.Substring(first + 1, last - first - 1).Trim();
                    }
                }
                #endregion
            }

            /// <summary>
            /// Resets every field except Parsed; called once the event has handed its data to the
            /// properties.
            /// </summary>
            public void Clear()
            {
                _checktype = CheckType.Unknown;
                _accountnumber = "";
                _amount = "";
                _banknumber = "";
                _epc = "";
                _serialnumber = "";
                _transitnumber = "";
                _countrycode = CheckCountryCode.Unknown;
                _rawdata = "";
            }

            public string AccountNumber => _accountnumber;

		    public string Amount => _amount;

		    public string BankNumber => _banknumber;

		    public CheckType CheckType => _checktype;

		    public CheckCountryCode CountryCode => _countrycode;

		    public string Epc => _epc;

		    public string RawData => _rawdata;

		    public string SerialNumber => _serialnumber;

		    public string TransitNumber => _transitnumber;
	    }
        #endregion
    }
}
