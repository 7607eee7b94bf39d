// Stand-in for the POS for .NET SDK: the shared types that service objects and applications use.
using System;

namespace Microsoft.PointOfService
{
    public enum DeviceType { Msr, Micr, CheckScanner }

    /// <summary>
    /// POS for .NET also has a Busy state, which this stub leaves out.
    /// </summary>
    public enum ControlState { Closed, Idle, Error }

    /// <summary>
    /// Only Internal exists here; POS for .NET also defines External and Interactive health checks.
    /// </summary>
    public enum HealthCheckLevel { Internal }

    public enum ErrorCode
    {
        Closed = 101, NotClaimed = 103, NoService = 104, Disabled = 105, Illegal = 106, NoHardware = 107,
        Failure = 111, Extended = 114
    }

    public enum ErrorLocus { Output, Input }

    public enum ErrorResponse { Clear }

    public class PosControlException : Exception
    {
        public PosControlException(string message, ErrorCode errorCode)
            : this(message, errorCode, 0, null) { }

        public PosControlException(string message, ErrorCode errorCode, int errorCodeExtended)
            : this(message, errorCode, errorCodeExtended, null) { }

        public PosControlException(string message, ErrorCode errorCode, Exception innerException)
            : this(message, errorCode, 0, innerException) { }

        public PosControlException(string message, ErrorCode errorCode, int errorCodeExtended, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
            ErrorCodeExtended = errorCodeExtended;
        }

        public ErrorCode ErrorCode { get; private set; }

        public int ErrorCodeExtended { get; private set; }
    }

    public class DirectIOData
    {
        public DirectIOData(int data, object obj)
        {
            Data = data;
            Object = obj;
        }

        public int Data { get; private set; }

        public object Object { get; private set; }
    }

    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(int status) { Status = status; }

        public int Status { get; private set; }
    }

    public class StatusUpdateEventArgs : EventArgs
    {
        public StatusUpdateEventArgs(int status) { Status = status; }

        public int Status { get; private set; }
    }

    public class DeviceErrorEventArgs : EventArgs
    {
        public DeviceErrorEventArgs(ErrorCode errorCode, int errorCodeExtended, ErrorLocus errorLocus, ErrorResponse errorResponse)
        {
            ErrorCode = errorCode;
            ErrorCodeExtended = errorCodeExtended;
            // errorResponse is dropped and there is no ErrorResponse property. In POS for .NET,
            // the error handler can read and set that property to choose how the service object
            // recovers.
            ErrorLocus = errorLocus;
        }

        public ErrorCode ErrorCode { get; private set; }

        public int ErrorCodeExtended { get; private set; }

        public ErrorLocus ErrorLocus { get; private set; }
    }

    /// <summary>The host's log: each line goes to standard error.</summary>
    public static class Logger
    {
        public static void Info(string source, string message) { Write("INFO", source, message); }

        public static void Warn(string source, string message) { Write("WARN", source, message); }

        public static void Error(string source, string message, Exception ex) { Write("ERROR", source, message + " " + ex); }

        private static void Write(string level, string source, string message)
        {
            Console.Error.WriteLine("{0} [{1}] {2}", level, source, message);
        }
    }
}
