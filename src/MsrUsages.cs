/*
 * Holds integer constants that name the usages of card reader data fields, such as track data,
 * lengths, decode status and encryption values; the class has no state or methods.
 */
namespace IxbeNia
{
	internal static class MsrUsages
	{
		public const int Track1DecodeStatus = 32;

		public const int Track2DecodeStatus = 33;

		public const int Track3DecodeStatus = 34;

		public const int Track1DataLength = 40;

		public const int Track2DataLength = 41;

		public const int Track3DataLength = 42;

		public const int Track1Data = 48;

		public const int Track2Data = 49;

		public const int Track3Data = 50;

		public const int CardEncodeType = 56;

		public const int MagnePrintStatus = 35;

		public const int MagnePrintDataLength = 43;

		public const int EncryptedMagnePrintData = 51;

		public const int CardStatus = 57;

		public const int DeviceSerialNumber = 64;

		public const int SequenceCounter = 65;

		public const int ReaderEncryptionStatus = 66;

		public const int MaskedPAN = 67;

		public const int CardholderName = 68;

		public const int ExpirationDate = 69;

		public const int DUKPTSerialNumber_Counter = 70;

		/// <summary>
		/// The encrypted track length and data constants reuse the values 40 to 42 and 48 to 50 of
		/// the plain track constants, so either name matches the same usage.
		/// </summary>
		public const int Track1EncryptedDataLength = 40;

		public const int Track2EncryptedDataLength = 41;

		public const int Track3EncryptedDataLength = 42;

		public const int Track1EncryptedData = 48;

		public const int Track2EncryptedData = 49;

		public const int Track3EncryptedData = 50;

		/// <summary>
		/// The masked track values run from 71 to 76, which follows DUKPTSerialNumber_Counter at
		/// 70.
		/// </summary>
		public const int Track1MaskedDataLength = 71;

		public const int Track2MaskedDataLength = 72;

		public const int Track3MaskedDataLength = 73;

		public const int Track1MaskedData = 74;

		public const int Track2MaskedData = 75;

		public const int Track3MaskedData = 76;

		public const int EncryptedSessionId = 80;
	}
}
