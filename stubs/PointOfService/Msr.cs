// Stand-in for the POS for .NET SDK: the base class of magnetic stripe reader service objects.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.PointOfService
{
    [Flags]
    public enum MsrTracks { None = 0, Track1 = 1, Track2 = 2, Track3 = 4, Track4 = 8 }

    public enum MsrErrorReporting { CardLevel, TrackLevel }

    public enum EncryptionAlgorithm { None, TripleDeaDukpt }

    public enum DeviceAuthenticationLevel { NotSupported, Optional, Required }

    public enum DeviceAuthenticationProtocol { None, ChallengeResponse }
}

namespace Microsoft.PointOfService.BasicServiceObjects
{
    public abstract class MsrBasic : PosCommon
    {
        public abstract string AccountNumber { get; }
        public abstract byte[] AdditionalSecurityInformation { get; }
        public abstract string CapCardAuthentication { get; }
        public abstract EncryptionAlgorithm CapDataEncryption { get; }
        public abstract DeviceAuthenticationLevel CapDeviceAuthentication { get; }
        public abstract bool CapIso { get; }
        public abstract bool CapJisOne { get; }
        public abstract bool CapJisTwo { get; }
        public abstract bool CapTrackDataMasking { get; }
        public abstract bool CapTransmitSentinels { get; }
        public abstract MsrTracks CapWritableTracks { get; }
        public abstract byte[] CardAuthenticationData { get; }
        public abstract int CardAuthenticationDataLength { get; }
        public abstract ReadOnlyCollection<string> CardPropertyList { get; }
        public abstract string CardType { get; }
        public abstract ReadOnlyCollection<string> CardTypeList { get; }
        public abstract EncryptionAlgorithm DataEncryptionAlgorithm { get; set; }
        public abstract bool DecodeData { get; set; }
        public abstract bool DeviceAuthenticated { get; }
        public abstract DeviceAuthenticationProtocol DeviceAuthenticationProtocol { get; }
        public abstract int EncodingMaxLength { get; }
        public abstract MsrErrorReporting ErrorReportingType { get; set; }
        public abstract string ExpirationDate { get; }
        public abstract string FirstName { get; }
        public abstract string MiddleInitial { get; }
        public abstract bool ParseDecodeData { get; set; }
        public abstract string ServiceCode { get; }
        public abstract string Suffix { get; }
        public abstract string Surname { get; }
        public abstract string Title { get; }
        public abstract byte[] Track1Data { get; }
        public abstract byte[] Track1DiscretionaryData { get; }
        public abstract byte[] Track1EncryptedData { get; }
        public abstract int Track1EncryptedDataLength { get; }
        public abstract byte[] Track2Data { get; }
        public abstract byte[] Track2DiscretionaryData { get; }
        public abstract byte[] Track2EncryptedData { get; }
        public abstract int Track2EncryptedDataLength { get; }
        public abstract byte[] Track3Data { get; }
        public abstract byte[] Track3EncryptedData { get; }
        public abstract int Track3EncryptedDataLength { get; }
        public abstract byte[] Track4Data { get; }
        public abstract byte[] Track4EncryptedData { get; }
        public abstract int Track4EncryptedDataLength { get; }
        public abstract MsrTracks TracksToRead { get; set; }
        public abstract MsrTracks TracksToWrite { get; set; }
        public abstract bool TransmitSentinels { get; set; }

        public abstract void AuthenticateDevice(byte[] responseToken);

        public abstract void ClearInputProperties();

        public abstract void DeauthenticateDevice(byte[] responseToken);

        public abstract string RetrieveCardProperty(string name);

        public abstract byte[] RetrieveDeviceAuthenticationData();
    }
}
