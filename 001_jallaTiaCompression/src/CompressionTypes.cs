namespace jallaTia.Compression
{
	/// <summary>
	/// Deflate levels 0 to 9, which index the match finder's tables; Default stands for Normal.
	/// </summary>
	public enum CompressionLevel
	{
		Default = -1,
		NoCompression = 0,
		None = 0,
		Superfast = 1,
		Fast = 3,
		Normal = 6,
		Maximum = 9,
		Highest = 9,
	}

	public enum EncryptionType
	{
		NoEncryption,
		StandardEncryption,
		StrongEncryption,
		AES128Winzip,
		AES192Winzip,
		AES256Winzip,
	}

	/// <summary>
	/// The zip format's compression method numbers.
	/// </summary>
	public enum CompressionMethod
	{
		Stored = 0,
		Deflated = 8,
		WinzipAES = 99,
	}
}
