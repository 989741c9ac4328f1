/*
 * Fixed values of the ZIP format: the 32-bit signatures that open each record, the sizes in bytes
 * of the fixed record parts and of the encryption header, and the version value written for
 * entries.
 */
namespace jallaTia.Compression.Zip
{
	internal class ZipConstants
	{
		public const uint LocalFileHeaderSignature = 0x04034b50;
		public const uint DataDescriptorSignature  = 0x08074b50;
		public const uint CentralFileHeaderSignature = 0x02014b50;
		public const uint EndOfCentralRecordSignature = 0x06054b50;
		public const uint ArchiveExtraDataSignature = 0x08064b50;
		public const uint DigitalSignatureHeaderSignature = 0x05054b50;
		public const uint Zip64EndOfCentralDirSignature = 0x06064b50;
		public const uint Zip64EndOfCentralDirLocSignature = 0x07064b50;

		public const int CryptoHeaderSize = 12;

		public const int LocalHeaderSize  = 30;
		public const int CentralHeaderSize = 46;
		public const int DataDescriptorSize = 16;
		public const int EndOfCentralDirectorySize = 22;
		public const int Zip64EndOfCentralDirectoryV1Size = 56;
		public const int Zip64EndOfCentralDirectoryLocSize = 20;

		/// <summary>
		/// Signature 4, version 2, flags 2, method 2, time 2 and date 2 bytes put the CRC at byte
		/// 14 of a local header.
		/// </summary>
		public const int CrcOffsetInLFH = 14;

		public const int VersionMadeBy = 20;
	}
}
