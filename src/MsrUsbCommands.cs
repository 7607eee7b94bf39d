/*
 * Sends commands to a USB HID card reader through HID feature reports and reads back their
 * replies. The constructor queries the device capabilities once to learn the feature report
 * length. That length then sizes every request and reply buffer that IssueCommand builds.
 * IssueCommand writes the command code and an optional payload, reads the reply, and turns a
 * nonzero status byte into a PosControlException. GetUSBProperty wraps it for the GetProperty
 * command.
 */
using Microsoft.Win32.SafeHandles;
using Microsoft.PointOfService;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace IxbeNia
{
	internal class MsrUsbCommands
	{
		internal class NativeMethods
		{
			internal const uint FILE_FLAG_OVERLAPPED = 0x40000000u;

			internal const uint GENERIC_READ = 0x80000000u;

			internal const uint FILE_SHARE_READ = 1u;

			internal const uint FILE_SHARE_WRITE = 2u;

			internal const uint GENERIC_NOACCESS = 0u;

			internal const int OPEN_EXISTING = 3;

			[DllImport("kernel32.dll", EntryPoint="CreateFile", CharSet=CharSet.Unicode, SetLastError=true)]
			internal static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, int creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

			[DllImport("kernel32.dll", EntryPoint="CloseHandle", SetLastError=true)]
			[return: MarshalAs(UnmanagedType.Bool)]
			internal static extern bool CloseHandle(IntPtr handle);

			[DllImport("kernel32.dll", EntryPoint="ReadFile", SetLastError=true)]
			[return: MarshalAs(UnmanagedType.Bool)]
			internal static extern bool ReadFile(SafeFileHandle hFile, byte[] buffer, int numberOfBytesToRead, out int numberOfBytesRead, IntPtr overlapped);

			[DllImport("kernel32.dll", EntryPoint="CancelIoEx", SetLastError=true)]
			[return: MarshalAs(UnmanagedType.Bool)]
			internal static extern bool CancelIoEx(SafeFileHandle hFile, IntPtr overlapped);

			[DllImport("hid.dll", EntryPoint="HidD_FreePreparsedData", SetLastError=true)]
			internal static extern byte HidD_FreePreparsedData(IntPtr pPHIDP_PREPARSED_DATA);

			[DllImport("hid.dll", EntryPoint="HidD_GetAttributes")]
			[return: MarshalAs(UnmanagedType.I1)]
			internal static extern bool HidD_GetAttributes(SafeFileHandle hObject, ref MsrUsbCommands.NativeMethods._HIDD_ATTRIBUTES attributes);

			[DllImport("hid.dll", EntryPoint="HidD_GetFeature", SetLastError=true)]
			internal static extern byte HidD_GetFeature(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

			[DllImport("hid.dll", EntryPoint="HidD_GetPreparsedData", SetLastError=true)]
			internal static extern byte HidD_GetPreparsedData(SafeFileHandle hObject, ref IntPtr pPHIDP_PREPARSED_DATA);

			[DllImport("hid.dll", EntryPoint="HidD_SetFeature", SetLastError=true)]
			internal static extern byte HidD_SetFeature(SafeFileHandle HidDeviceObject, byte[] ReportBuffer, int ReportBufferLength);

			[DllImport("hid.dll", EntryPoint="HidP_GetCaps", SetLastError=true)]
			internal static extern int HidP_GetCaps(IntPtr pPHIDP_PREPARSED_DATA, ref MsrUsbCommands.NativeMethods.HIDP_CAPS myPHIDP_CAPS);

			private NativeMethods()
			{
			}

			/// <summary>
			/// The field order and the 17-element Reserved array follow the native HIDP_CAPS
			/// layout, so HidP_GetCaps can fill the struct by ref; only FeatureReportByteLength is
			/// read here.
			/// </summary>
			internal struct HIDP_CAPS
			{
				public ushort Usage;

				public ushort UsagePage;

				public ushort InputReportByteLength;

				public ushort OutputReportByteLength;

				public ushort FeatureReportByteLength;

				[MarshalAs(UnmanagedType.ByValArray, SizeConst=17)]
				public ushort[] Reserved;

				public ushort NumberLinkCollectionNodes;

				public ushort NumberInputButtonCaps;

				public ushort NumberInputValueCaps;

				public ushort NumberInputDataIndices;

				public ushort NumberOutputButtonCaps;

				public ushort NumberOutputValueCaps;

				public ushort NumberOutputDataIndices;

				public ushort NumberFeatureButtonCaps;

				public ushort NumberFeatureValueCaps;

				public ushort NumberFeatureDataIndices;
			}

			/// <summary>
			/// HidD_GetAttributes fills this struct, and GetProductId reads only its ProductID
			/// field.
			/// </summary>
			internal struct _HIDD_ATTRIBUTES
			{
				public uint Size;

				public ushort VendorID;

				public ushort ProductID;

				public ushort VersionNumber;
			}
		}

		/// <summary>
		/// Each value is the command code written into byte 1 of a request. The explicit
		/// assignments leave gaps, giving GetDUKPTKeySerialNumber 9, SetSessionId 10,
		/// ActivateAuthenticatedMode through DeactivateAuthenticatedMode 16 to 18, GetReaderState
		/// 20 and SetSecurityLevel 21.
		/// </summary>
		internal enum Command
		{
			GetProperty,
			SetProperty,
			ResetDevice,
			GetDUKPTKeySerialNumber = 9,
			SetSessionId,
			ActivateAuthenticatedMode = 16,
			ActivationChallengeReply,
			DeactivateAuthenticatedMode,
			GetReaderState = 20,
			SetSecurityLevel
		}

		/// <summary>
		/// Each value is the single payload byte that GetUSBProperty sends. The values are not in
		/// ascending order: DeviceSerialNumber_08 is 32 and TrackIdEnable is 5.
		/// </summary>
		public enum Property
		{
			SoftwareId,
			UsbSerialNumber,
			PollingInterval,
			DeviceSerialNumber,
			DeviceSerialNumber_08 = 32,
			TrackIdEnable = 5,
			IsoTrackMask = 7,
			AAMVATrackMask,
			InterfaceType = 16
		}

		/// <summary>
		/// Length in bytes of one feature report, set once by the constructor; every request and
		/// reply buffer has this size.
		/// </summary>
		private int FeatureReportByteLength;

		/// <summary>
		/// The handle passed to the constructor; IssueCommand checks that it is open before each
		/// command, and nothing in this class closes it.
		/// </summary>
		private SafeFileHandle HidHandle;

		[SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
		[SuppressMessage("Microsoft.Portability", "CA1901:PInvoke declarations should be portable")]
		public MsrUsbCommands(SafeFileHandle hidHandle)
		{
			HidHandle = hidHandle;
			// Starts at zero so that the finally block frees the preparsed data only if
			// HidD_GetPreparsedData set it.
			IntPtr preparsedData = IntPtr.Zero;
			try
			{
				NativeMethods.HidD_GetPreparsedData(HidHandle, ref preparsedData);
				NativeMethods.HIDP_CAPS caps = default(NativeMethods.HIDP_CAPS);
				int status = NativeMethods.HidP_GetCaps(preparsedData, ref caps);
				// A negative status from HidP_GetCaps is passed on as the extended error code of
				// the exception.
				if (status < 0)
				{
					throw new PosControlException(Strings.IDS_ERROR_READING_DEVICE_CAPS, ErrorCode.Extended, status);
				}
				FeatureReportByteLength = caps.FeatureReportByteLength;
			}
			finally
			{
				if (preparsedData != IntPtr.Zero)
				{
					NativeMethods.HidD_FreePreparsedData(preparsedData);
				}
			}
		}

		public int GetProductId()
		{
			NativeMethods._HIDD_ATTRIBUTES attributes = new NativeMethods._HIDD_ATTRIBUTES();
			if (!NativeMethods.HidD_GetAttributes(HidHandle, ref attributes))
			{
				// Returns -1 when the attributes cannot be read, a value that a ushort ProductID
				// cannot take.
				return -1;
			}
			return attributes.ProductID;
		}

		public byte[] GetUSBProperty(Property property)
		{
			// Sends the property as a one-byte payload. For InterfaceType the request holds 1 at
			// byte 2 and 16 at byte 3.
			return IssueCommand(Command.GetProperty, new byte[] { (byte)property });
		}

		[SuppressMessage("Microsoft.Portability", "CA1901:PInvoke declarations should be portable")]
		public byte[] IssueCommand(Command command, byte[] data)
		{
			if (HidHandle == null || HidHandle.IsClosed)
			{
				throw new PosControlException(Strings.IDS_DEVICE_HANDLE_CLOSED, ErrorCode.Failure);
			}
			// Byte 0 stays zero as the report ID. Byte 1 holds the command, byte 2 the payload
			// length, and bytes 3 onward the payload.
			byte[] request = new byte[FeatureReportByteLength];
			request[1] = (byte)command;
			if (data != null)
			{
				request[2] = (byte)data.Length;
				// If the payload does not fit in the bytes after index 3, Array.Copy throws.
				Array.Copy(data, 0, request, 3, data.Length);
			}
			// HidD_SetFeature returns zero on failure, and the reply is read only after the
			// request was sent.
			if (NativeMethods.HidD_SetFeature(HidHandle, request, request.Length) == 0)
			{
				throw new PosControlException(Strings.IDS_FAILED_TO_SEND_COMMAND_TO_DEVICE, ErrorCode.Failure);
			}
			byte[] reply = new byte[FeatureReportByteLength];
			if (NativeMethods.HidD_GetFeature(HidHandle, reply, reply.Length) <= 0)
			{
				throw new PosControlException(Strings.IDS_FAILED_TO_READ_COMMAND_RESULT, ErrorCode.Failure);
			}
			// The reply follows the request layout: byte 1 is a status in which any nonzero value
			// becomes the extended error code, byte 2 is the result length, and bytes 3 onward are
			// the result.
			if (reply[1] != 0)
			{
				throw new PosControlException(Strings.IDS_COMMAND_FAILED_SEE_EXTENDED, ErrorCode.Extended, reply[1]);
			}
			// The result length comes from the device. For example, reply[2] = 4 copies reply[3]
			// through reply[6] into a four-byte array, and 0 gives an empty array.
			byte[] result = new byte[reply[2]];
			Array.Copy(reply, 3, result, 0, result.Length);
			return result;
		}
	}
}
