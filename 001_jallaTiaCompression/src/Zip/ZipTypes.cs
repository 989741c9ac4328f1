using System;

namespace jallaTia.Compression.Zip
{
	/// <summary>
	/// Exception when a zip archive can't be read or changed as asked.
	/// </summary>
	public class ZipException : Exception
	{
		public ZipException(string message) : base(message)
		{
		}
	}

	[Flags]
	internal enum ZipOperation
	{
		Read = 1,
		Update = 2,
		Streaming = 4,
	}

	public enum MessageType
	{
		Warning,
		Error,
	}

	internal enum ItemReadingResult
	{
		SuccessfullyRead,
		DiskRequired,
		CancelledByUser,
	}

	[Flags]
	internal enum GeneralPurposeBitFlags
	{
		HasDataDescriptor = 8,
	}

	/// <summary>
	/// Why a part of a split archive is asked for.
	/// </summary>
	public enum DiskRequirementReason
	{
		ReadCentralDirectory,
		ReadItem,
	}

	public delegate void ZipDiskEventHandler(object sender, ZipDiskEventArgs e);
	public delegate void ZipErrorEventHandler(object sender, ZipErrorEventArgs e);
	public delegate void ZipProgressEventHandler(object sender, ZipProgressEventArgs e);
	public delegate void ZipEncryptionEventHandler(object sender, ZipEncryptionEventArgs e);
}
