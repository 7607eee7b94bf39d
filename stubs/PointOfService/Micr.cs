// Stand-in for the POS for .NET SDK: the base class of MICR (cheque line reader) service objects.
namespace Microsoft.PointOfService
{
    public enum CheckType { Unknown, Personal, Business }

    public enum CheckCountryCode { Unknown, Usa, Canada, Mexico }
}

namespace Microsoft.PointOfService.BasicServiceObjects
{
    public abstract class MicrBasic : PosCommon
    {
        public abstract string AccountNumber { get; }

        public abstract string Amount { get; }

        public abstract string BankNumber { get; }

        public abstract bool CapValidationDevice { get; }

        public abstract CheckType CheckType { get; }

        public abstract CheckCountryCode CountryCode { get; }

        public abstract string Epc { get; }

        public abstract string RawData { get; }

        public abstract string SerialNumber { get; }

        public abstract string TransitNumber { get; }

        public abstract void BeginInsertion(int timeout);

        public abstract void BeginRemoval(int timeout);

        public abstract void EndInsertion();

        public abstract void EndRemoval();
    }
}
