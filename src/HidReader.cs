using Microsoft.Win32.SafeHandles;
using Microsoft.PointOfService;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using NativeMethods = IxbeNia.MsrUsbCommands.NativeMethods;

namespace IxbeNia
{
	/// <summary>
	/// Opens a HID reader and hands each whole input report to the callback from a background
	/// thread. The open handle also serves MsrUsbCommands for feature reports.
	/// </summary>
	internal class HidReader : IDisposable
	{
		public delegate void ThreadExceptionEventHandler(object sender, Exception e);

		/// <summary>
		/// Raised on the read thread when reading fails for any reason other than CloseDevice.
		/// </summary>
		public event ThreadExceptionEventHandler ThreadExceptionEvent;

		private readonly string deviceName;
		private readonly string devicePath;
		private readonly DataReadCallback callback;
		private Thread readThread;
		private volatile bool closing;

		public HidReader(string deviceName, string devicePath, DataReadCallback callback)
		{
			this.deviceName = deviceName;
			this.devicePath = devicePath;
			this.callback = callback;
		}

		/// <summary>
		/// The open handle, or null while the device is closed.
		/// </summary>
		public SafeFileHandle FileHandle { get; private set; }

		public void OpenDevice()
		{
			// The handle is closed with CloseHandle by CloseDevice, so the wrapper does not own it.
			SafeFileHandle handle = new SafeFileHandle(NativeMethods.CreateFile(devicePath, NativeMethods.GENERIC_READ,
				NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, IntPtr.Zero,
				NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero), false);
			if (handle.IsInvalid)
			{
				throw new PosControlException(string.Format(CultureInfo.InvariantCulture, Strings.IDS_ERROR_OPENING_DEVICE,
					deviceName, new Win32Exception(Marshal.GetLastWin32Error()).Message), ErrorCode.NoHardware);
			}

			int inputReportByteLength;
			IntPtr preparsedData = IntPtr.Zero;
			try
			{
				if (NativeMethods.HidD_GetPreparsedData(handle, ref preparsedData) == 0)
				{
					throw new PosControlException(string.Format(CultureInfo.InvariantCulture, Strings.IDS_ERROR_READING_PREPARSED_DATA,
						Marshal.GetLastWin32Error()), ErrorCode.Failure);
				}
				NativeMethods.HIDP_CAPS caps = default(NativeMethods.HIDP_CAPS);
				int status = NativeMethods.HidP_GetCaps(preparsedData, ref caps);
				if (status < 0)
				{
					throw new PosControlException(Strings.IDS_ERROR_READING_DEVICE_CAPS, ErrorCode.Extended, status);
				}
				inputReportByteLength = caps.InputReportByteLength;
			}
			catch
			{
				NativeMethods.CloseHandle(handle.DangerousGetHandle());
				throw;
			}
			finally
			{
				if (preparsedData != IntPtr.Zero)
				{
					NativeMethods.HidD_FreePreparsedData(preparsedData);
				}
			}

			closing = false;
			FileHandle = handle;
			readThread = new Thread(() => ReadReports(handle, inputReportByteLength));
			readThread.IsBackground = true;
			readThread.Name = deviceName + " HID read";
			try
			{
				readThread.Start();
			}
			catch (Exception ex)
			{
				CloseDevice();
				throw new PosControlException(Strings.IDS_ERROR_THREAD_FAILED_TO_START, ErrorCode.Failure, ex);
			}
		}

		private void ReadReports(SafeFileHandle handle, int inputReportByteLength)
		{
			try
			{
				while (true)
				{
					// Each read returns one whole input report, report id at byte 0.
					byte[] report = new byte[inputReportByteLength];
					int bytesRead;
					if (!NativeMethods.ReadFile(handle, report, report.Length, out bytesRead, IntPtr.Zero))
					{
						int error = Marshal.GetLastWin32Error();
						if (closing)
						{
							return;
						}
						throw new Win32Exception(error);
					}
					if (bytesRead != report.Length)
					{
						throw new PosControlException(string.Format(CultureInfo.InvariantCulture, Strings.IDS_UNEXPECTED_NUMBER_BYTES,
							report.Length, bytesRead), ErrorCode.Failure);
					}
					callback(report);
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(deviceName, string.Format(CultureInfo.InvariantCulture, Strings.IDS_HID_READ_THREAD_EXCEPTION, ex.Message));
				ThreadExceptionEventHandler handler = ThreadExceptionEvent;
				if (handler != null)
				{
					handler(this, ex);
				}
			}
		}

		/// <summary>
		/// Ends a pending read, waits for the read thread unless called from it, and closes the
		/// handle.
		/// </summary>
		public void CloseDevice()
		{
			SafeFileHandle handle = FileHandle;
			if (handle == null)
			{
				return;
			}
			closing = true;
			NativeMethods.CancelIoEx(handle, IntPtr.Zero);
			if (readThread != null && readThread != Thread.CurrentThread)
			{
				readThread.Join();
			}
			readThread = null;
			NativeMethods.CloseHandle(handle.DangerousGetHandle());
			handle.Dispose();
			FileHandle = null;
		}

		public void Dispose()
		{
			CloseDevice();
		}
	}
}
