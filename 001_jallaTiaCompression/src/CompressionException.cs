namespace jallaTia.Compression
{
	using System;

	/// <summary>
	/// Exception when compressed data or its header or trailer is invalid.
	/// </summary>
	public class CompressionException : Exception
	{
		public CompressionException(string message) : base(message)
		{
		}
	}
}
