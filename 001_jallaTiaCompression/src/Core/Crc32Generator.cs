/*
 * Computes CRC-32 checksums from a 256-entry lookup table that the static constructor builds once.
 * Each instance keeps a running checksum, and the Compute overloads extend it across any number of
 * calls. Each instance call un-inverts the stored value, folds in its bytes and inverts it again.
 * The static stream overload hashes from the stream's current position to its end, reports
 * progress through the item's archive, then puts the position back.
 */
using System;
using System.IO;

using jallaTia.Compression.Zip;

namespace jallaTia.Compression.Core
{
    internal class Crc32Generator : IChecksumGenerator
    {
        /// <summary>
        /// Entry i is the result of running byte i through eight bit steps, so each input byte
        /// later costs one shift and one lookup.
        /// </summary>
        private static readonly uint[] sm_lookup;

        private uint m_checksum;

        static Crc32Generator()
        {
            sm_lookup = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                uint checksum = (uint)i;
                for (int j = 0; j < 8; j++)
                {
                    if ((checksum & 1) != 0)
                    {
                        // 0xEDB88320 is the bit-reversed CRC-32 polynomial, matching the
                        // low-bit-first order of these shifts.
                        checksum = (checksum >> 1) ^ 0xEDB88320;
                    }
                    else
                    {
                        checksum >>= 1;
                    }
                }

                sm_lookup[i] = checksum;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Crc32Generator()
        {
            m_checksum = 0;
        }

        /// <summary>
        /// Gets or sets checksum value
        /// </summary>
        public uint Checksum
        {
            get
            {
                return m_checksum;
            }
            set
            {
                m_checksum = value;
            }
        }

        /// <summary>
        /// Reset checksum value
        /// </summary>
        public void Reset()
        {
            m_checksum = 0;
        }

        /// <summary>
        /// Updates checksum with specified value
        /// </summary>
        public void Compute(byte value)
        {
            // Undoing the final inversion restores the raw register; from a fresh checksum of 0
            // this yields the 0xFFFFFFFF starting register.
            m_checksum ^= 0xFFFFFFFFU;
            m_checksum = (m_checksum >> 8) ^ sm_lookup[(m_checksum ^ value) & 0xFF];
            m_checksum ^= 0xFFFFFFFFU;
        }

        /// <summary>
        /// Updates checksum with specified array of bytes
        /// </summary>
        public void Compute(byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // A length of 0 passes and leaves the checksum unchanged, because the two inversions
            // cancel.
            if (offset < 0 || length < 0 || offset + length > buffer.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            m_checksum ^= 0xFFFFFFFFU;

            while (length-- > 0)
            {
                m_checksum = (m_checksum >> 8) ^ sm_lookup[(m_checksum ^ buffer[offset++]) & 0xFF];
            }

            m_checksum ^= 0xFFFFFFFFU;
        }

        /// <summary>
        /// This is a bare table step on a raw register with no inversion, so the caller must invert
        /// before the first byte and after the last.
        /// </summary>
        internal static uint Compute(uint crc, byte value)
        {
            return (crc >> 8) ^ sm_lookup[(crc ^ value) & 0xFF];
        }

        /// <summary>
        /// Computs CRC32 checksum for stream
        /// </summary>
        /// <param name="stream">A <see cref="Stream"/> to be processed</param>
        /// <param name="container">A <see cref="ZipItem"/> whose archive receives progress notifications</param>
        public static uint Compute(Stream stream, ZipItem container)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            else if (!stream.CanSeek)
            {
                throw new IOException("Stream is not seekable");
            }

            Crc32Generator crcGenerator = new Crc32Generator();

            // The position is saved so the stream is left where it was found after reading to the
            // end.
            long initialPosition = stream.Position;
            byte[] buffer = new byte[65536];
            int bytesRead = 0;
            long offset = 0;
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                crcGenerator.Compute(buffer, 0, bytesRead);

                offset += bytesRead;
                // Progress is given as bytes hashed so far against the full stream length.
                container.m_archiveStream.m_archive.DoOnProgress(offset, stream.Length, string.Format("Calculating crc of '{2}'", offset, stream.Length, container.Name));
            }
            stream.Position = initialPosition;
            return crcGenerator.Checksum;
        }
    }
}
