/*
 * Drives the imaging side of a product 8 device as a POS for .NET check scanner. While enabled, a
 * data line starting with "C" makes it fetch an image with the "TI" command, keep it as the
 * current image and run the base insertion pair, and ScanCheck returns that image to the base
 * class. Images kept in device memory are handled through "FM" file commands and "SI" and "SF"
 * transfers. UpdateImageStatus recomputes the remaining-image estimate and memory status after
 * enabling, storing and clearing. The public insertion and removal methods are empty, so only the
 * data callback starts an insertion.
 */
using System;
using Microsoft.PointOfService;
using Microsoft.PointOfService.ControlBase;
using System.Drawing;
using Microsoft.PointOfService.BaseServiceObjects;
using System.Globalization;
using System.IO;

namespace IxbeNia
{
    [ServiceObject(DeviceType.CheckScanner, "TelsaLio MicrImage", "Service object for TelsaLio MicrImage", 1, 11)]
    [HardwareId("USB\\Vid_0801&Pid_0008")]
    public class TelsaLioMicrImage : CheckScannerBase
    {
        private string _CheckHealthText = "";
        private int _ProductId;
        private string _ModelName;
        private string _FirmwareRevision;
        private string _DeviceSerialNumber;
        private string _PartNumber;
        private SharedSerialPort _port;
        /// <summary>
        /// Last image fetched by the data callback; replaced by each new one and returned by
        /// ScanCheck.
        /// </summary>
        private Bitmap _CurrentImage;

        ~TelsaLioMicrImage()
        {
            ClosePort();
        }

        #region Service Method Overrides

        /// <summary>
        /// Public insertion and removal calls do nothing; port_DataReceived calls the base versions
        /// directly instead.
        /// </summary>
        public override void BeginInsertion(int timeout)
        {
        }

        protected override void BeginInsertionImpl(int timeout)
        {
        }

        public override void EndInsertion()
        {
        }

        protected override bool EndInsertionImpl()
        {
            //Return True because there is no physical action taken to end the insertion
            return true;
        }

        public override void BeginRemoval(int timeout)
        {
        }

        protected override void BeginRemovalImpl(int timeout)
        {
        }

        public override void EndRemoval()
        {
        }

        protected override bool EndRemovalImpl()
        {
            //Return True because there is no physical action taken to end the Removal.
            return true;
        }

        /// <summary>
        /// Returns the image from the most recent data callback, or null if none has arrived yet.
        /// </summary>
        protected override Bitmap ScanCheck()
        {
            return _CurrentImage;
        }

        /// <summary>
        /// Asks the device to store the image with "SI" and reads the second comma field as a
        /// 1-based file number, so a reply "x,3" sets FileIndex to 2; memory status is refreshed in
        /// finally, even when the reply cannot be parsed.
        /// </summary>
        public override void StoreImage(int cropAreaId)
        {
            base.VerifyState(true, true);
            try
            {
                string[] fields = MTUSBDetect.IssueCommandForText(_port, "SI").Split(new char[] { ',' });
                int fileNumber = int.Parse(fields[1],CultureInfo.InvariantCulture);
                Properties.FileIndex = fileNumber - 1;
                Properties.FileId = "";
                Properties.ImageTagData = "";
            }
            finally
            {
                UpdateImageStatus();
            }
        }

        /// <summary>
        /// Only FileIndex lookup is supported. FileIndex picks a line of the "FM LIST" reply split
        /// at '\r', and its first comma field is the file name; with "A,100,x\rB,200,x" and
        /// FileIndex 1, the file "B" is fetched with "SF N B" and decoded into a bitmap.
        /// </summary>
        protected override Microsoft.PointOfService.BaseServiceObjects.CheckScannerImage RetrieveMemoryImpl(Microsoft.PointOfService.CheckImageLocate by)
        {
            if (by != CheckImageLocate.FileIndex)
                throw new PosControlException(Strings.IDS_INVALID_VALUE, ErrorCode.Illegal);

            string[] fileList = MTUSBDetect.IssueCommandForText(_port, "FM LIST").Split(new char[] { '\r' });
            if (fileList.Length <= FileIndex)
                throw new PosControlException(Strings.IDS_RETRIEVE_STORE_IMAGE_NOIMAGE, ErrorCode.Illegal);

            string fileName = fileList[FileIndex].Split(new char[] { ',' })[0];
            return new CheckScannerImage(BitmapFromByteArray(MTUSBDetect.IssueCommand(_port, "SF N " + fileName)), "", FileIndex, "");
        }

        /// <summary>
        /// FileIndex deletes one file, found the same way as in RetrieveMemoryImpl, and All erases
        /// the whole memory. An index past the list returns false without refreshing status; any
        /// other mode throws Illegal.
        /// </summary>
        protected override bool ClearImageImpl(Microsoft.PointOfService.CheckImageClear by)
        {
            if (by == CheckImageClear.FileIndex)
            {
                string[] fileList = MTUSBDetect.IssueCommandForText(_port, "FM LIST").Split(new char[] { '\r' });
                if (fileList.Length <= FileIndex)
                    return false;

                string fileName = fileList[FileIndex].Split(new char[] { ',' })[0];
                MTUSBDetect.IssueCommand(_port, "FM DELETE " + fileName);                
            }
            else if (by == CheckImageClear.All)
            {
                MTUSBDetect.IssueCommand(_port, "FM ERASE");
            }
            else
            {
                throw new PosControlException(Strings.IDS_INVALID_VALUE, ErrorCode.Illegal);
            }


            UpdateImageStatus();
            return true;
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
                _CheckHealthText = Strings.IDS_HCHECK_SUCCESS;
            }

            catch (Exception)
            {
                _CheckHealthText = Strings.IDS_HCHECK_FAIL;
            }
            return _CheckHealthText;
        }

        public override string CheckHealthText
        {
            get
            {
                VerifyState(false, false);
                return _CheckHealthText;
            }
        }

        /// <summary>
        /// Sends the string in obj as a raw device command and returns the reply bytes as the
        /// result's object with data 0; an empty or non-string obj is rejected.
        /// </summary>
        public override DirectIOData DirectIO(int command, int data, object obj)
        {
            VerifyState(true, true);

            string cmd = obj as string;
            if (String.IsNullOrEmpty(cmd))
                throw new ArgumentNullException("obj");

            byte[] response = MTUSBDetect.IssueCommand(_port, cmd);
            return new DirectIOData(0, response);
        }


        #endregion



        /// <summary>
        /// Sets fixed capabilities and defaults: monochrome TIFF, one crop area, quality 200, and a
        /// document size of 3000 by 1000 in dot map mode.
        /// </summary>
        public override void Open()
        {   
            base.Open();
            _CheckHealthText = "";

            _ProductId = Shared.GetProductId(this);
            _ModelName = Shared.GetModelName(_ProductId);

            SetStatisticValue("ManufacturerName", "TelsaLio, Inc.");
            SetStatisticValue("ManufactureDate", "2007-05-23");
            SetStatisticValue("MechanicalRevision", "1.0");
            SetStatisticValue("Interface", "USB");

            Properties.CapAutoContrast = false;
            Properties.CapAutoGenerateFileId = false;
            Properties.CapAutoGenerateImageTagData = false;
            Properties.CapAutoSize = true;
            Properties.CapColor = CheckColors.Mono;
            Properties.CapConcurrentMicr = true;
            Properties.CapContrast = false;
            Properties.CapDefineCropArea = true;
            Properties.CapImageFormat = CheckImageFormats.Tiff;
            Properties.CapImageTagData = false;
            Properties.CapMicrDevice = true;
            Properties.CapStoreImageFiles = true;
            Properties.CapValidationDevice = false;

            Properties.Color = CheckColors.Mono;
            Properties.ConcurrentMicr = true;
            Properties.DeviceDescription = _ModelName;
            Properties.ImageMemoryStatus = ImageMemoryStatus.Ok;

            Properties.QualityList = new int[] { 200 };
            Properties.Quality = 200;
            Properties.MapMode = MapMode.Dots;
            Properties.MaxCropAreas = 1;
            Properties.DocumentHeight = 1000;
            Properties.DocumentWidth = 3000;

            

            // Read on demand through GetHardwareInfo, so firmware and serial number appear once
            // DeviceEnabled has queried them and are null before that.
            SetStatisticHandlers("SerialNumber", new GetStatistic(GetHardwareInfo), null);
            SetStatisticHandlers("FirmwareRevision", new GetStatistic(GetHardwareInfo), null);
            SetStatisticHandlers("ModelName", new GetStatistic(GetHardwareInfo), null);

            _PartNumber = Shared.GetPartNumber(_ProductId);
            CreateStatistic("PartNumber", false);
            SetStatisticHandlers("PartNumber", new GetStatistic(GetHardwareInfo), null);
        }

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
                return _PartNumber ;
            }
            return "";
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
                    this.DeviceEnabled = false;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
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
                _port.SetDataCallback(false, new SharedSerialDataReceivedCallback(port_DataReceived));
                _port.SetErrorCallback(false, new SharedSerialErrorReceivedCallback(port_ErrorReceived));
                _port = null;
            }
        }
        /// <summary>
        /// base.DeviceEnabled is set before the port opens. If opening or a query fails, it is set
        /// back to false, the port is closed, and non-POS exceptions are wrapped in a
        /// PosControlException.
        /// </summary>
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
                        // Unlike the MICR class, callbacks are registered before the queries, and
                        // the serial number is queried whatever the product id.
                        _port.SetDataCallback(true, new SharedSerialDataReceivedCallback(port_DataReceived));
                        _port.SetErrorCallback(true, new SharedSerialErrorReceivedCallback(port_ErrorReceived));

                        _FirmwareRevision = MTUSBDetect.IssueCommandForText(_port, "VR");
                        if (_FirmwareRevision != null)
                        {
                            _FirmwareRevision = _FirmwareRevision.Replace("Version", "").Trim();
                        }

                        _DeviceSerialNumber = MTUSBDetect.IssueCommandForText(_port, "SE");
                        if (_DeviceSerialNumber != null)
                        {
                            _DeviceSerialNumber = _DeviceSerialNumber.Replace("SE=", "").Trim();
                        }

                        // Memory status is computed as part of enabling, so a failing "FM"
                        // exchange makes the enable fail and roll back.
                        UpdateImageStatus();
                    }
                    catch (Exception ex)
                    {
                        // fire an error event for any exception.  
                        base.DeviceEnabled = false;
                        ClosePort();
                        if (ex is PosControlException)
                            throw;

                        throw new PosControlException(Strings.IDS_UNABLE_TO_ENABLE_DEVICE, ErrorCode.Failure, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Estimates how many more images fit by dividing the free bytes reported by "FM" by the
        /// average stored file size, or by 20*256*2 = 10240 bytes when no files are listed.
        /// Example: files of 10000 and 20000 bytes average 15000, and 45000 free bytes give an
        /// estimate of 3 with status Ok.
        /// </summary>
        private void UpdateImageStatus()
        {
            int imageCount;
            int remainingBytes;
            Int32 typicalFileSize = 20 * 256 * 2; //if no file exists, this is used as a default

            //Format is comma delimited file, followed by carriage return.  Header format is:
            // FileName, FileSize, Status

            string response = MTUSBDetect.IssueCommandForText(_port, "FM LIST");
            // A reply starting with "NO FILES" (any case) keeps the default size.
            if (!response.StartsWith("NO FILES", StringComparison.OrdinalIgnoreCase))
            {
                string[] fileList = response.Split(new char[] { '\r' });
                if (fileList.Length > 0)
                {
                    int totalBytes = 0;
                    foreach (string file in fileList)
                    {
                        // Each line's size is its second comma field, per the header format above.
                        totalBytes += Int32.Parse(file.Split(new char[] { ',' })[1], CultureInfo.InvariantCulture);
                    }
                    typicalFileSize = totalBytes / fileList.Length;
                }
            }

            // In the "FM" reply the second field is the image count and the third the free bytes.
            string[] fields = MTUSBDetect.IssueCommandForText(_port, "FM").Split(new char[] { ',' }); 
            imageCount = int.Parse(fields[1], CultureInfo.InvariantCulture);
            remainingBytes = int.Parse(fields[2], CultureInfo.InvariantCulture);

            Properties.RemainingImagesEstimate = remainingBytes / typicalFileSize;

            // Zero images means Empty even when free space is below one typical file; otherwise
            // less than one typical file of space left means Full.
            if (imageCount == 0)
            {
                Properties.ImageMemoryStatus = ImageMemoryStatus.Empty;
            }
            else if (remainingBytes >= typicalFileSize)
            {
                Properties.ImageMemoryStatus = ImageMemoryStatus.Ok;
            }
            else
            {
                Properties.ImageMemoryStatus = ImageMemoryStatus.Full;
            }
        }

        /// <summary>
        /// Runs on the port callback; only lines starting with "C", arriving while enabled and not
        /// in the Error state, trigger an image fetch.
        /// </summary>
        private void port_DataReceived(string buffer)
        {
            try
            {
                if (string.IsNullOrEmpty(buffer))
                    return;

                if (DeviceEnabled && buffer.StartsWith("C", StringComparison.Ordinal))
                {
                    if (State == ControlState.Error)
                    {
                        Logger.Warn(DeviceName, "Input data ignored because device is in the Error state.");
                        return;
                    }

                    _CurrentImage = BitmapFromByteArray(MTUSBDetect.IssueCommand(_port, "TI"));
                    // A null image skips the insertion pair.
                    if (_CurrentImage != null)
                    {
                        // Calls the base insertion pair with timeout 0 so the base class completes
                        // an insertion for the image just fetched.
                        base.BeginInsertion(0);
                        base.EndInsertion();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as a Failure error event rather than thrown on
                // the callback.
                Logger.Error(_ModelName, "Exception was thrown on DataReceived thread.", ex);
                QueueEvent(new DeviceErrorEventArgs(ErrorCode.Failure, 0, ErrorLocus.Input, ErrorResponse.Clear));
            }
        }
        /// <summary>
        /// Copies into a new Bitmap because an image made by Image.FromStream needs its stream open
        /// for its whole life; the copy stays usable after both are disposed here.
        /// </summary>
        private static Bitmap BitmapFromByteArray(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
        }
        /// <summary>
        /// Port errors are reported as a Failure error event, unlike the MICR class, which only
        /// counts them.
        /// </summary>
        private void port_ErrorReceived()
        {
            QueueEvent(new DeviceErrorEventArgs(ErrorCode.Failure, 0, ErrorLocus.Input, ErrorResponse.Clear));
        }
    }

}
