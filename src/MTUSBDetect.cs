using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Globalization;
using Microsoft.PointOfService;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace IxbeNia
{
  /// <summary>
  /// Locates a reader's serial port through the registry and carries out the command and reply
  /// exchange used to configure it.
  /// </summary>
  static class MTUSBDetect
  {
    /// <summary>
    /// Returns the shared port for the device. Start-up settings are sent only when this call is
    /// the first user to open the port. Only product IDs 8784 and 8 are accepted, and any other ID
    /// throws. Unknown IDs still throw after the registry lookup and port registration.
    /// </summary>
    public static SharedSerialPort OpenSerialPort(int productId, string deviceInstanceId)
    {
      // This is null or empty when the registry has no Device Parameters key, or no string
      // PortName value, for this instance.
      var portName = MTUSBDetect.FindDevice(deviceInstanceId);

      if (string.IsNullOrEmpty(portName))
      {
        throw new PosControlException(Strings.IDS_UNABLE_TO_ENABLE_DEVICE, ErrorCode.NoHardware);
      }

      SharedSerialPort serialPort;

      // Each setting is sent with an expected reply size of 0, so no reply is read back and a
      // rejected setting raises no error here.
      if (productId == 8784)
      {
        // If this port name is already registered, the existing instance is returned and these
        // speed, framing and buffer values are not applied to it.
        serialPort = SharedSerialPort.GetSharedSerialPort(portName, 9600, Parity.None, 8, StopBits.One, 4096);

        // Open returns true only when the use count goes up from zero, so later users share the
        // settings already sent by the first one.
        if (serialPort.Open())
        {
          // SWA - Set switch A(dip switch)  00000110 
          // Bits 11   Output '0' = Normal '1' = CMC7 0
          // Bit 12    Output '0' = Standard Delivery '1' = ASCII Code (Default) 0 
          // Bit 13    Output '0' = Carriage return line feed 'CR LF' '1' = CR (Default) 0 
          // Bit 14    Output '0' = MFM 07E2  '1' = MFM 04E1 (Default) 0 
          // Bit 15    Output '0' = Password Protected '1' = Start Operation Mode (Default)1
          // Bit 16    Output '0' = Untested '1' = Untested (Must be '0'
          // Bit 17    Output '0' = No Extended Character Set '1' =  Extended Character Set (Default) 1 
          // Bit 18    Output '0' = Inputs A8 and A9 control output communication format (Above settings apply)
          //           '1' = Communication format information definiton by SWB and SWC
          //           (A8 A9 control baud/parity selection) (Default) 0 

          IssueCommand(serialPort, "SWA 00000110\r", 0);

          // SWB - Set switch B(dip switch)  01100000  
          // Bit 21    Output '00' =  No Interchar Delay (Default) 
          // Bits 22   Output '01' = Interchar Delay short (Default) 0 
          //           '10' = Interchar Delay Medium 
          //           '11' = Interchar Delay Long 

          // Bit 23    Output '0' = Standard Cheque Format '1' = 7 digit cheque number (Default) 0 

          // Bits 24,25   Output '00' =  No END Character 
          //           '01' = Space END character 
          //           '10' = Space END character 
          //           '11' = '?' END Character (Default) 
          // Bit 26    Output '0' = Stop after notconsecutive read '1' = Wait for document to be removed (Default) 0 
          // Bit 27    Output '0' = Contact debounce filter (default) '1' =Disable debounce filter 0 
          // Bit 28    Output '0' = Output across opto contact '1' = Disable opto contact 0 

          IssueCommand(serialPort, "SWB 01100000\r", 0);

          // SWC - Set switch C(dip switch)  00000000
          // Bit 31   Output '0' = Lead '< Trail' (Default) '1' = Trail '< Lead' 0 
          // Bit 32   Output '0' = US ABA (Default) 0 '1' = AUSPOST standard (reversed) 0 
          // Bit 33   Output '0' = CR or Cariage Return–DC1 'Turn On terminal' (Default) '1' = No DC1 on CR 0 
          // Bit 34   Output '0' = Single line output '1' = Two line output 0 
          // Bit 35   Output '0' = Address  '1' = Date Of Write (Default) 1 
          // Bit 36   Output '0' = Delivery Defaults 0 
          // Bit 37   Output '0' = Time Out Function '1' = No time out function (Default) 0 

          IssueCommand(serialPort, "SWC 00000000\r", 0);

          // HW - Determines various hardware options  00111100 
          // Bit 41   Setting the MS bit  of the Hardware register to a “1” disables the auxiliary serial port functions and allows Aux. Rx and Aux. Tx on the module to be used for general I/O. 0 
          // Bit 42   Setting the Aux port  bit of the Hardware register to a “0” will route Main port communications to the auxiliary Rx and Tx pins once Scanner deliveries are detected. 
          //          The Main Rx & Tx port will continue to be active for command information. 
          //          In this configuration, the Serial Com Port is only allowed to be used by the MICR module. 0/1 
          // Bit 43   Setting the “SD” bit of the Hardware register to “1” will disable the port powersavings mode currently only associated with opto-only mode. 0 
          // Bit 44   Setting the “B9” bit of the Hardware register to a “1” will set the COM port speed to 19.2kbps 1 
          // Bit 45   Setting the “UB0” bit of the Hardware register to “1” will enable the COM port to transmit a break signal before data transmission.  0 
          // Bit 46   u “UB1” bit of the Hardware register will set the duration of the break to be sent              0 
          // Bit 47   Expansion 0 
          // Bit 48   “BW” bit of the Hardware register will disable output in the event that a document is left in the Scanner. 0 

          IssueCommand(serialPort, "HW 00111100\r", 0);

          // FC1 -Hardware Operation  0001    
          // Bit 8    BV Option To disable battery voltage output 0 
          // Bit 7    Back-light Option To disable Back-light reporting 0 
          // Bit 5&6  Expansion 
          //          Auto Power Down To disable Auto Power Down 0 
          //          '00' - Operation as normal 
          //          '01' - Ignores the power down command 
          //          '10' - Ignores docks or scans create OEM-AA,BB,CC,DD error 
          //          '11' - Illegal 
          // Bit 3    JSR This bit selects which serial port the MICR  communications occur on. If this bit is a “0” (default)  then  communications will occur on the main serial port of the module (USB1/RX and USB1/TX).  
          //          If This bit is a “1” then communications will occur on auxiliary serial port of the module (USB0/RX and TX0). All commands to and from the module must be issued on the selected port. 0 
          // Bit 2    SYNCH-BYTE To enable synch byte 0 
          // Bit 1    BSV To disable battery saving mode 0 

          var config = 0x0001;

          // With config 0x0001, ToString("X4") gives "0001", so the command text is "FC 0001\r".
          IssueCommand(serialPort, "FC " + config.ToString("X4") + "\r", 0);
        }
      }
      else if (productId == 8)
      {
        // An expected size of 3 means each setting waits for a reply. A reply starting with '?'
        // throws out of this method partway through the sequence.
        serialPort = SharedSerialPort.GetSharedSerialPort(portName, 115200, Parity.None, 8, StopBits.One, 16384);

        if (serialPort.Open())
        {
          try
          {
            // SWC - Enter password (11110000)
            // Bit 31  Lead < Trail Trail < Lead Lead < Trail
            // Bit 32  US ABA AUS POST Standard US ABA
            // Bit 33  NO CR Deselect Output CR Deselect Terminal No CR
            // Bit 34  Two Line Output Single Line Output Single Line Output
            // Bit 35  Address Delivery Count Delivery Count
            // Bit 36  Delivery Defaults Set to Default Delivery Defaults
            // Bit 37  Time Out Select No Time Out Time Out Select

            IssueCommand(serialPort, "SWC 11110000\r", 3);

            // SWA   [00000010]
            // Bits 11  Normal CMC7 Normal
            // Bit 12   Standard Delivery ASCII Standard Delivery
            // Bit 13   CR LF CR CR
            // Bit 14   MFM ‘07E2’ MFM ‘04E1’ MFM ‘07E2’
            // Bit 15   Password Protected Start/Stop Report Start/Stop Report
            // Bit 16   No Size Verification Size Verification No Size Verification
            // Bit 17   No ECS ECS ECS
            // Bit 18   Use MF12 and MF11 Use SWB and SWC Use MF12 & MF11

            IssueCommand(serialPort, "SWA 00000010\r", 3);

            // SWB   [01100000]
            // Bits 21 & 22  0 ms 100 ms 4 111 Bytes of Buffer 100 ms
            // Bits 23  No Date In Report No Date In Report No Date In Report
            // Bit    24  & 25  No Custom Delivery Custom Delivery No Custom Delivery
            // Bit 26   Stop & Disc Stop & Hold Stop & Hold
            // Bit 27   Contact Debounce On Contact Debounce Off Contact Debounce On
            // Bit 28   Output Synchronized Ignore Input Output Synchronized

            IssueCommand(serialPort, "SWB 01100000\r", 3);

            // SWD - Communications     (00100010)
            // Bit 41  Auxiliary Port Enabled Auxiliary Port Disabled Inc. Serial Number/Data
            // Bit 42  Aux Port Is Selectable, Aux Tx+Rx Assigned To Normal I/O Default To Unit Cmd/Repose Port When Auto Reporting
            // Bit 43  Enable Power Saving Do Not Enable Power Saving Enable Power Saving
            // Bit 44  Default Speed of 115200 Default Speed of 019200 Baud Default Speed of 115200
            // Bit 45  22 ms 39 ms
            // Bit 46  NO Break Before Report (The Break Time Is Set By SWD45) Break Minimum of 39 ms (With SWD 45) NO Break

            IssueCommand(serialPort, "SWD 00100010\r", 3);

            // SWE - Communications (00000100)
            // Bits 51  100 mS Disable SDQ ACK 1
            // Bit 52   No Incomplete Report Printing On Incomplete Block No
            // Bit 53   No Red LED Enabled Red LED No
            // Bit 54   Call Delivery on Switch 1 Ignore Switch 1 Call on Switch 1

            IssueCommand(serialPort, "SWE 00000100\r", 3);

            // SWF - Communications (00000000)
            // Bit 61   AA Delay = 0 mS AA Delay = 0 mS
            // Bit 62   AA Delay = 50 mS AA Delay = 0 mS
            // Bit 63   AA Delay = 150 mS AA Delay = 0 mS

            IssueCommand(serialPort, "SWF 00000000\r", 3);

            // SWI - Communications    (00000000)
            // Bit   71  No Document Check For Active MSR Check For Active MSR
            // Bit   72  No Document Check For Active MPR Check For Active MPR
            // Bit   73  Light Reduction Full Light Light Reduction
            // Bit   74  No Document Check For Active MICR Check For Active MICR
            // Bits 75 & 76   Normal Operation Normal Operation Normal Operation
            // Bit    78   Send Calls and On Status Changes Send All Data On Request Send Calls and On Status Changes

            IssueCommand(serialPort, "SWI 00000000\r", 3);

            // HW:  Hardware (00111100)    
            // Bit 81   USB0 Main Port USB0 Main Port USB0 Main Port
            // Bit 82   Disable USB1 By Default USB1 Default USB1 Default
            // Bit 83   Disable Power Saving Disable Power Saving Disable Power Saving
            // Bit 84   Bus Powered LED Does Not Go On Until Host Responds Setting “HD” Bit (HD = 0) LED On After Boot Option
            // Bit 85   Save Current Default Offset To Flash Default Offset Is Not Saved To Flash Default Offset Is Not Saved To Flash
            // Bit 86   Default To Unit Cmd. Port On Power Up Do Not Wait Before Reading MICR Data Default To Unit Cmd Port On Power Up
            // Bit 87   Expansion Expansion  Expansion 
            // Bit 88   No Doc Detection Detect Presence Of Documents Detect Presence Of Documents 

            IssueCommand(serialPort, "HW 00111100\r", 3);

            // Send FC1 command with bit-mask of 0001
            // Bit 3 is JSR; this bit selects which serial port the command interface operates on. 
            // Default value for this bit is 0, which indicates that commands are sent and received on the main serial port (USB1/RX or USB1/TX). 
            // If the value of this bit is 1, then commands are sent and response received over the secondary serial ports (USB0/RX or USB0/TX)

            var config = 0x0001;

            IssueCommand(serialPort, "FC " + config.ToString("X4") + "\r", 3);
          }
          catch
          {
            // A failed setting undoes this first open, so the next open sends the settings again.
            serialPort.Close();
            throw;
          }
        }
      }
      else
      {
        throw new PosControlException(Strings.IDS_ERROR_UNKNOWN_DEVICE_TYPE, ErrorCode.Failure);
      }

      return serialPort;
    }

    /// <summary>
    /// Returns a command reply as text. With no size given, reading ends only after a 100 ms gap
    /// with no new bytes.
    /// </summary>
    public static string IssueCommandForText(SharedSerialPort port, string command)
    {
      return IssueCommandForText(port, command, -1);
    }

    public static string IssueCommandForText(SharedSerialPort port, string command, int expectedResultSize)
    {
      var response = IssueCommand(port, command, expectedResultSize);

      // The '\0' characters are trimmed from both ends first, then '\r', so a reply of "1234\r\0"
      // becomes "1234".
      var result = System.Text.Encoding.ASCII.GetString(response).Trim('\0').Trim('\r');

      // strip OK\r from response over serial port (sometimes it's there, sometimes not)
      if (result.EndsWith("OK", StringComparison.OrdinalIgnoreCase))
      {
        // A trailing "OK" in any letter case is removed together with the carriage return before
        // it, so "1234\rOK" becomes "1234".
        result = result.Substring(0, result.Length - 2).Trim('\r');
      }

      return result;
    }

    public static byte[] IssueCommand(SharedSerialPort port, string command)
    {
      return IssueCommand(port, command, -1);
    }

    /// <summary>
    /// Sends a command and collects its reply. An expectedResultSize of 0 skips reading. A positive
    /// size lets reading stop once exactly that many bytes have arrived and none are pending. A
    /// size of -1 never matches, so every read ends with a 100 ms idle wait. Returns null when no
    /// byte arrives within 2 seconds.
    /// </summary>
    public static byte[] IssueCommand(SharedSerialPort port, string command, int expectedResultSize)
    {
      // Claiming holds the port's lock for the whole exchange, so other threads cannot read or
      // write in between. The DataReceived handler also does not pass this reply to data
      // callbacks. The finally block releases the lock, and it must run on this same thread.
      port.Claimed = true;

      try
      {
        // Drops bytes left over from earlier traffic so they are not read as part of this reply.
        port.DiscardInBuffer();

        port.Write(command + "\r");

        // if we're not expecting a response, bail now
        if (expectedResultSize == 0)
        {
          return null;
        }

        byte[] response = null;
        var buffer = new byte[128];

        // Use a memory stream to hold the stream data as it comes in
        using (var outputStream = new MemoryStream())
        using (var binaryWriter = new BinaryWriter(outputStream))
        {
          int length = 0;

          var readTimeout = new Stopwatch();
          readTimeout.Start();

          // Thread.Sleep(0) only yields, so this loop keeps a core busy for up to 2 seconds while
          // waiting for the first byte.
          while (port.BytesToRead == 0
                   && (readTimeout.ElapsedMilliseconds < 2000)) // (default) Timeout for command to first bytes
          {
            Thread.Sleep(0);
          }

          readTimeout.Stop();

          // Allow time between bytes being read on the serial port
          var bytesReceivedTimeout = new Stopwatch();

          // While we should still be reading
          while ((port.BytesToRead != 0))
          {
            // At most 128 bytes are read per pass, so longer replies take several passes.
            var bytesRead = port.Read(buffer, 0, buffer.Length);
            length += bytesRead;

            // Let's write the actual value and then check the size (in case data doesn't necessarily end with CR (like logo or other binary file)
            binaryWriter.Write(buffer, 0, bytesRead);

            // We only pay attention to "expectedResultSize" if the port is empty
            // This allows us to stop reading as soon as we reach the expected size, if provided and if we don't have more data coming in
            if ((length != expectedResultSize && port.BytesToRead == 0))
            {
              // This wait covers a count that is short of the expected size or past it. When
              // nothing is pending, up to 100 ms is allowed for more bytes before the outer loop
              // ends.
              bytesReceivedTimeout.Reset();
              bytesReceivedTimeout.Start();

              while (port.BytesToRead == 0
                       && (bytesReceivedTimeout.ElapsedMilliseconds < 100)
                       ) // time between reads
              {
                Thread.Sleep(0);
              }

              bytesReceivedTimeout.Stop();
            }
          }

          // No byte arrived within the first 2 seconds.
          if (length == 0)
          {
            return null;
          }

          response = new byte[length];

          // Copy the bytes back to the result byte array
          outputStream.Position = 0;
          outputStream.Read(response, 0, response.Length);

          // look for non-success responses [?ABCD]
          // return an error exception here
          if (response[0] == '?')
          {
            string strErr = System.Text.Encoding.ASCII.GetString(response).Trim('\0').Trim('\r');

            // A four-character error such as "?123" carries extended code 123, and any other
            // length gives a plain failure. The three characters after '?' must be decimal digits,
            // or int.Parse throws FormatException instead.
            if (strErr.Length == 4)
            {
              int iErrCode = int.Parse(strErr.Substring(1), CultureInfo.InvariantCulture);
              throw new PosControlException(Strings.IDS_COMMAND_FAILED_SEE_EXTENDED, ErrorCode.Failure, iErrCode);
            }
            else
            {
              throw new PosControlException(Strings.IDS_COMMAND_FAILED, ErrorCode.Failure);
            }
          }
        }

        return response;
      }
      finally
      {
        port.Claimed = false;
      }
    }

    //Method finds COM port name registered for the given device instance
    public static String FindDevice(String deviceInstanceId)
    {
      // The instance ID is used as a key path under Enum, so any backslashes in it select nested
      // keys.
      String devicePath = @"SYSTEM\CurrentControlSet\Enum\" + deviceInstanceId + @"\Device Parameters";

      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(devicePath))
      {
        if (key == null)
        {
          return null;
        }

        // Returns null when PortName is missing or is not a string value.
        return key.GetValue("PortName") as String;
      }
    }
  }
}
