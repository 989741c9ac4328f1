namespace jallaTia.Compression
{
  using System;

  /// <summary>
  /// Exception when an invalid name is encountered.
  /// </summary>
  public class ZipNameException : Exception
  {
    /// <summary>
    /// Initializes a new instance of the ZipNameException class.
    /// </summary>
    public ZipNameException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the ZipNameException class.
    /// </summary>
    /// <param name="message">Exception message.</param>
    public ZipNameException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the ZipNameException class.
    /// </summary>
    /// <param name="message">Exception message.</param>
    /// <param name="innerException">Inner exception.</param>
    public ZipNameException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
