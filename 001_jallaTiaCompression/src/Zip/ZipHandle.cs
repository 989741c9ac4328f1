/*
 * Holds the header fields of one zip entry and moves them between memory and an archive stream.
 * ReadHeader parses a local or central header, whose signature the caller has already consumed,
 * and ReadZip64ValuesFromExtraField then replaces 32-bit marker fields with their 64-bit values.
 * ReadFileData seeks to m_startOffset, rereads the local header, resolves a password if needed,
 * copies or inflates the data into a target stream, and checks sizes and CRC. WriteFileData fills
 * m_crc32 and both sizes, and WriteFileHeader serialises them. TraditionalEncryption is called
 * through its type, so each ResetPassword sets the key state that later EncryptBlock or
 * DecryptBlock calls advance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using jallaTia.Compression.Streams;
using jallaTia.Compression.Utils;
using jallaTia.Compression.Core;

namespace jallaTia.Compression.Zip
{
	internal class ZipHandle
	{
		/// <summary>
		/// Owning item; its m_archiveStream.m_archive supplies the compression settings, passwords
		/// and progress events, and WriteFileData and ReadFileData cast it to ZipFile.
		/// </summary>
		internal ZipItem m_container = null;

		/// <summary>
		/// Copied from the archive in the constructor; WriteFileHeader turns it back into a mask
		/// for the flag bits it keeps.
		/// </summary>
		internal CompressionLevel m_compressionLevel;

		/// <summary>
		/// Stored bytes still to copy. It survives across ReadFileData calls and is set only when
		/// firstDisk is true, so a stored entry split over segments resumes where the previous call
		/// stopped.
		/// </summary>
		internal long m_remainingSize = 0;

		#region Central file header / Local file header fields

		/// <summary>
		/// The high byte names the host system; IsDirectory treats zero as MS-DOS.
		/// WriteZip64ValuesToExtraField raises it to the Zip64 id.
		/// </summary>
		internal ushort m_versionMadeBy = ZipFile.IdVersionNeededToExtract;
		
		internal ushort m_versionNeededToExtract = ZipFile.IdVersionNeededToExtract;

		/// <summary>
		/// Bit 0 marks encryption, bits 1 and 2 carry the deflate level, bit 6 marks strong
		/// encryption, and the HasDataDescriptor bit moves the CRC and sizes after the data.
		/// </summary>
		internal ushort m_generalPurposeBitFlags = 0;

		internal ushort m_compressionMethod = 0;

		/// <summary>
		/// MS-DOS packed time and date, decoded and encoded by the DateTime property.
		/// </summary>
		internal ushort m_lastModifiedFileTime = 0;

		internal ushort m_lastModifiedFileDate = 0;

		/// <summary>
		/// Set to zero for WinZip AES by the Encryption setter; ReadFileData skips its CRC
		/// comparison when this is zero.
		/// </summary>
		internal UInt32 m_crc32 = 0;

		/// <summary>
		/// Held as 64 bits, but headers store 32 bits or the Zip64 marker, with the real value in
		/// the extra field.
		/// </summary>
		internal UInt64 m_compressedSize = 0;

		internal UInt64 m_uncompressedSize = 0;

		internal string m_filename = "";

		/// <summary>
		/// Raw extra field records, each a 2-byte tag, a 2-byte length and data; the Zip64 record
		/// has tag 1.
		/// </summary>
		internal byte[] m_extraFields = new byte[0];

		// only for central directory

		internal UInt32 m_externalFileAttributes = 0;

		internal UInt16 m_internalFileAttributes = 0;

		internal string m_comment = "";

		/// <summary>
		/// Only a central header sets this; the local header path leaves it as it was.
		/// </summary>
		internal int m_diskNumberStart = -1;
		#endregion

		/// <summary>
		/// Offset of the entry's local header. ReadHeader takes it from the central header, and
		/// WriteFileHeader overwrites it with the position where it starts writing.
		/// </summary>
		internal long m_startOffset = 0;

		/// <summary>
		/// Start of the entry data. ReadHeader derives it from the header size, WriteFileData sets
		/// it to the end of the stream, and ReadFileData adds the compressed size to it to find the
		/// data descriptor.
		/// </summary>
		internal long m_dataStartOffset = 0;

		/// <summary>
		/// Written to the central header in place of m_diskNumberStart, clipped to the Zip64 disk
		/// marker.
		/// </summary>
		internal UInt32 m_physicalDiskNumberStart = 0;

		/// <summary>
		/// Written as the central header's local header offset, clipped to the Zip64 marker.
		/// </summary>
		internal long m_physicalRelativeOffset = 0;

		/// <summary>
		/// True for a name ending in "/", or for an MS-DOS host with attribute bit 0x10. For
		/// example, a versionMadeBy of 0x0014 with attributes 0x10 gives true, while 0x0314 with
		/// the same attributes gives false.
		/// </summary>
		internal bool IsDirectory
		{
			get
			{
				bool isDirectory = false;

				int fileNameLength = m_filename.Length;

				// one way of finding out if the record is a directory 
				// is if it ends with a "/"
				if (fileNameLength > 0 && m_filename[fileNameLength - 1] == '/')
				{
						isDirectory = true;
				}

				// the other is if it was made by MS-DOS and the FileAttribute is flagged as directory (0x10)
				if (!isDirectory)
				{
					if (((m_versionMadeBy >> 8) & 0xFF) == 0)
					{
						if ((m_externalFileAttributes & 0x10) > 0)
						{
							isDirectory = true;
						}
					}
				}
				return isDirectory;
			}
		}

		/// <summary>
		/// Reads only bit 0, so WinZip AES, strong and standard encryption all count.
		/// </summary>
		internal bool IsEncrypted
		{
			get
			{
				return (m_generalPurposeBitFlags & 0x01) > 0;
			}
		}

		/// <summary>
		/// The getter checks strong encryption (bit 6) first, then any method other than WinZip AES
		/// as standard. A WinZip AES entry is reported as AES128Winzip when its CRC is zero and as
		/// NoEncryption otherwise, and the 192 and 256 variants are never returned.
		/// </summary>
		internal EncryptionType Encryption
		{
			get
			{
				if (IsEncrypted)
				{
					if ((m_generalPurposeBitFlags & 0x40) > 0)
						return EncryptionType.StrongEncryption;
					else if (m_compressionMethod != (int) CompressionMethod.WinzipAES)
						return EncryptionType.StandardEncryption;
					else if (m_crc32 == 0)
						return EncryptionType.AES128Winzip;
				}
				return EncryptionType.NoEncryption;
			}
			set
			{
				// Turning encryption off clears only bit 0 and leaves the compression method
				// unchanged.
				if (value == EncryptionType.NoEncryption)
				{
					m_generalPurposeBitFlags &= 0xfffe;			// bit 0 off
					return;
				}

				// Bit 0 is set before the switch, so a value that throws below still leaves it
				// set.
				m_generalPurposeBitFlags |= 0x01;
				switch (value)
				{
					case EncryptionType.AES128Winzip:
					case EncryptionType.AES192Winzip:
					case EncryptionType.AES256Winzip:
						// The AES method id and a zero CRC are what the getter tests for.
						m_compressionMethod = (ushort) CompressionMethod.WinzipAES;
						m_crc32 = 0;
						break;
					case EncryptionType.StrongEncryption:
						throw new ZipException("This encryption method is not supported at this moment.");
					case EncryptionType.StandardEncryption:
						break;
					default:
						throw new ZipException("Wrong encryption method for this compression format.");
				}
			}
		}

		/// <summary>
		/// The fixed header size plus the encoded name and extra field lengths. ReadFileData
		/// rereads the local header, so the value used for m_dataStartOffset then counts the local
		/// extra field, not the central one.
		/// </summary>
		internal int LocalFileHeaderSize
		{
			get { return
				(ZipConstants.LocalHeaderSize + OEMEncoding.sm_currentOemEncoding.GetByteCount(m_filename) + m_extraFields.Length);
			}
		}

		/// <summary>
		/// The same sum as the local size, plus the encoded comment, which only central headers
		/// carry.
		/// </summary>
		internal int CentralFileHeaderSize
		{
			get { return
				(ZipConstants.CentralHeaderSize + OEMEncoding.sm_currentOemEncoding.GetByteCount(m_filename) + m_extraFields.Length + OEMEncoding.sm_currentOemEncoding.GetByteCount(m_comment));
			}
		}

		/// <summary>
		/// The DOS time uses 5 bits for seconds divided by two, 6 for minutes and 5 for hours. The
		/// date uses 5 bits for the day, 4 for the month and 7 for the years since 1980.
		/// </summary>
		internal DateTime DateTime
		{
			get
			{
				// Seconds precision is -2. (isn't stored)
				ushort seconds = (ushort) ((m_lastModifiedFileTime & 0x1F) * 2);
				// For example, a time of 21450 decodes to 10 hours, 30 minutes and 10×2 = 20
				// seconds.
				ushort minutes = (ushort) ((m_lastModifiedFileTime >> 5) & 0x3F);
				ushort hours = (ushort) ((m_lastModifiedFileTime >> 11) & 0x1F);

				ushort day = (ushort) (m_lastModifiedFileDate & 0x1F);
				ushort month = (ushort) ((m_lastModifiedFileDate >> 5) & 0x0F);
				ushort year = (ushort) (((m_lastModifiedFileDate >> 9) & 0x7F) + 1980);
				
				// Fields out of range, such as a zero date or 62 seconds, roll over instead of
				// throwing.
				return new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(day - 1)
					.AddHours(hours).AddMinutes(minutes).AddSeconds(seconds);
			}
			set
			{
				// Seconds are halved, so 59 s is stored as 29 and read back as 58; the year must
				// lie between 1980 and 2107 to fit its 7 bits.
				m_lastModifiedFileTime = (ushort) ((value.Hour << 11) | (value.Minute << 5) | (value.Second >> 1));
				m_lastModifiedFileDate = (ushort) ((value.Year-1980) << 9 |  value.Month << 5 | value.Day);
			}
		}

		#region Constructors

		internal ZipHandle()
		{
		}

		/// <summary>
		/// Builds the handle for an entry being added, stamped with the current local time.
		/// </summary>
		internal ZipHandle(ZipItem container, string itemName)
		{
			m_container = container;
			m_filename = itemName;

			DateTime = System.DateTime.Now;

			// Directory containers and archives set to NoCompression use Stored; every other case
			// uses the archive's method.
			m_compressionMethod = 
				(ushort) ((m_container is ZipDirectory || m_container.m_archiveStream.m_archive.m_compressionLevel == CompressionLevel.NoCompression) ? 
					(int) CompressionMethod.Stored : (int) m_container.m_archiveStream.m_archive.m_compressionMethod);
			// For example, Fast gives 0x05 & 0x06 = 0x04 and Maximum gives 0x03 & 0x06 = 0x02,
			// while Normal gives 0. The encryption bit is dropped here.
			m_compressionLevel = m_container.m_archiveStream.m_archive.m_compressionLevel;
			// Bits 1 and 2 carry the level to WriteFileData.
			m_generalPurposeBitFlags = (ushort) (FromCompressionLevelToNumber(m_compressionLevel) & 0x06);
		}
		#endregion


		#region Read / Write Header / Data

		/// <summary>
		/// Expects the reader to be positioned just past the 4-byte signature; the field order
		/// follows the zip header layout, with the central-only fields read in between.
		/// </summary>
		internal void ReadHeader(BinaryReader br, bool isCentralFileHeader)
		{
			if (isCentralFileHeader)
				m_versionMadeBy = br.ReadUInt16();
			m_versionNeededToExtract = br.ReadUInt16();
			m_generalPurposeBitFlags = br.ReadUInt16();
			m_compressionMethod = br.ReadUInt16();
			m_lastModifiedFileTime = br.ReadUInt16();
			m_lastModifiedFileDate = br.ReadUInt16();

			// If bit 3 of the general purpose bit flag is set,
			// these fields are set to zero in the local header 
			// and the correct values are put in the data descriptor.
			m_crc32 = br.ReadUInt32();
			// Both sizes arrive as 32 bits; a Zip64 marker here is replaced later from the extra
			// field.
			m_compressedSize = br.ReadUInt32();
			m_uncompressedSize = br.ReadUInt32();
			
			ushort filenameLength = br.ReadUInt16();
			ushort extraFieldsLength = br.ReadUInt16();
			ushort fileCommentLength = 0;

			if (isCentralFileHeader)
			{
				fileCommentLength = br.ReadUInt16();

				m_diskNumberStart = br.ReadUInt16();
				m_internalFileAttributes = br.ReadUInt16();
				m_externalFileAttributes = br.ReadUInt32();
				// The local header offset exists only in central headers; ReadFileData seeks to
				// it.
				m_startOffset = br.ReadUInt32();
			}

			byte [] filenameInBytes = br.ReadBytes(filenameLength);
            m_filename = OEMEncoding.sm_currentOemEncoding.GetString(filenameInBytes, 0, filenameInBytes.Length);
            try
            {
            	// Strips a rooted prefix so extraction stays relative, so "/etc/x" becomes
            	// "etc/x". If GetPathRoot throws, the decoded name is kept as it is.
            	m_filename = m_filename.Substring(Path.GetPathRoot(m_filename).Length);
            }
            catch
            {
            }
			
			m_extraFields = br.ReadBytes(extraFieldsLength);

			if (isCentralFileHeader)
			{
				byte [] fileCommentInBytes = br.ReadBytes(fileCommentLength);
				m_comment = OEMEncoding.sm_currentOemEncoding.GetString(fileCommentInBytes, 0, fileCommentInBytes.Length);
			}

			// Must follow reading m_extraFields, which it parses.
			ReadZip64ValuesFromExtraField(isCentralFileHeader);

			// Directories get 0 because they have no data to locate.
			m_dataStartOffset = IsDirectory ? 0 : 
				m_startOffset + LocalFileHeaderSize;
		}

		// Reads 64-bit values skipped in 32-bit version headers
		// m_CompressedSize, m_UncompsressedSize, m_StartOffset, DiskNumberStart
		internal void ReadZip64ValuesFromExtraField(bool isCentralFileHeader)
		{
			// Parses the extra field only when some header field holds its Zip64 marker; the
			// offset and disk number count only for a central header.
			if ((UInt32) m_uncompressedSize == ZipFile.ZIP64_MAGICVAL ||
				(UInt32) m_compressedSize == ZipFile.ZIP64_MAGICVAL ||
				(isCentralFileHeader && 
				 ((UInt32) m_startOffset == ZipFile.ZIP64_MAGICVAL || 
				  (UInt16) m_diskNumberStart == ZipFile.ZIP64_MAGICVALFORDISK)))
			{
				MemoryStream ms = new MemoryStream(m_extraFields);
				BinaryReader br = new BinaryReader(ms);

				try
				{
					// Walks tag and length records, skipping any that are not tag 1.
					while (ms.Position < ms.Length)
					{
						ushort tag = br.ReadUInt16();
						ushort dataSize = br.ReadUInt16();

						// Values appear in this order, each only if its header field held the
						// marker. For example, when only the compressed size is marked, one 8-byte
						// read fills m_compressedSize.
						if (tag == 1)
						{
							m_uncompressedSize = (UInt32) m_uncompressedSize == ZipFile.ZIP64_MAGICVAL ? br.ReadUInt64() : m_uncompressedSize;
							m_compressedSize = (UInt32) m_compressedSize == ZipFile.ZIP64_MAGICVAL ? br.ReadUInt64() : m_compressedSize;
							if (isCentralFileHeader)
							{
								m_startOffset = (UInt32) m_startOffset == ZipFile.ZIP64_MAGICVAL ? (long) br.ReadUInt64() : m_startOffset;
								m_diskNumberStart = (UInt16) m_diskNumberStart == ZipFile.ZIP64_MAGICVALFORDISK ? (int) br.ReadUInt32() : m_diskNumberStart;
							}
						}
						else
						{
							br.ReadBytes(dataSize);
						}
					}
				}
				catch (Exception e)
				{
					throw e;
				}				
			}
		}

		internal void ReadWinZipEncryptionFromExtraField()
		{
		}

		/// <summary>
		/// Returns whether a Zip64 record is needed and rebuilds m_extraFields with any old tag 1
		/// record dropped and a fresh one appended. For example, for an uncompressed size of
		/// 5,000,000,000 and a compressed size of 3,000,000,000, a local record holds both sizes
		/// (16 bytes), while a central record holds only the uncompressed one (8 bytes).
		/// </summary>
		internal bool WriteZip64ValuesToExtraField(bool isCentralFileHeader)
		{
			bool dataInfoIsZip64 = false;

			MemoryStream zip64FieldStream = null;
			BinaryWriter zip64FieldWriter = null;

			MemoryStream oldFieldsStream = null;
			BinaryReader oldFieldsReader = null;
			MemoryStream newFieldsStream = null;
			BinaryWriter newFieldsWriter = null;

			try
			{
				// Values from the marker upward need Zip64, so a size equal to the marker is also
				// moved out of the 32-bit field.
				bool uncompressedSizeIsZip64 = m_uncompressedSize > ZipFile.ZIP64_MAGICVAL - 1;
				bool compressedSizeIsZip64 = m_compressedSize > ZipFile.ZIP64_MAGICVAL - 1;
				bool sizesAreZip64 = uncompressedSizeIsZip64 || compressedSizeIsZip64;
				bool startOffsetIsZip64 = m_startOffset > ZipFile.ZIP64_MAGICVAL - 1;
				bool diskNumberStartIsZip64 = m_diskNumberStart > ZipFile.ZIP64_MAGICVALFORDISK - 1;

				if (uncompressedSizeIsZip64 || compressedSizeIsZip64 ||
					isCentralFileHeader && (startOffsetIsZip64 || diskNumberStartIsZip64))
				{
					dataInfoIsZip64 = true;
					m_versionMadeBy = ZipFile.IdVersionNeededToExtractZip64;
					m_versionNeededToExtract = ZipFile.IdVersionNeededToExtractZip64;

					zip64FieldStream = new MemoryStream();
					zip64FieldWriter = new BinaryWriter(zip64FieldStream);

					int dataSize = 0;

					// A local record carries both sizes once either is too big; a central record
					// carries only the oversize ones.
					if (uncompressedSizeIsZip64 || (!isCentralFileHeader && sizesAreZip64))
					{
						dataSize = dataSize + 8;
					}
					if (compressedSizeIsZip64 || (!isCentralFileHeader && sizesAreZip64))
					{
						dataSize = dataSize + 8;
					}
					// The offset and disk number are added whenever they are large, once the block
					// is entered.
					if (startOffsetIsZip64)
					{
						dataSize = dataSize + 8;
					}
					if (diskNumberStartIsZip64)
					{
						dataSize = dataSize + 4;
					}
					zip64FieldWriter.Write((ushort)1);
					zip64FieldWriter.Write((ushort)dataSize);

					if (uncompressedSizeIsZip64 || (!isCentralFileHeader && sizesAreZip64))
					{
						zip64FieldWriter.Write(m_uncompressedSize);
					}
					if (compressedSizeIsZip64 || (!isCentralFileHeader && sizesAreZip64))
					{
						zip64FieldWriter.Write(m_compressedSize);
					}
					if (startOffsetIsZip64)
					{
						zip64FieldWriter.Write((UInt64)m_startOffset);
					}
					if (diskNumberStartIsZip64)
					{
						zip64FieldWriter.Write((UInt32)m_diskNumberStart);
					}

				}

				newFieldsStream = new MemoryStream();
				newFieldsWriter = new BinaryWriter(newFieldsStream);

				oldFieldsStream = new MemoryStream(m_extraFields);
				oldFieldsReader = new BinaryReader(oldFieldsStream);

				// Copies every record except tag 1 unchanged, so other extra data survives
				// repeated header writes.
				while (oldFieldsStream.Position < oldFieldsStream.Length)
				{
					ushort tag = oldFieldsReader.ReadUInt16();
					ushort dataSize = oldFieldsReader.ReadUInt16();
					if (tag!=0x0001)
					{
					
						newFieldsWriter.Write(tag);
						newFieldsWriter.Write(dataSize);
						newFieldsWriter.Write(oldFieldsReader.ReadBytes(dataSize));
					}
					else
					{
						oldFieldsReader.BaseStream.Position += dataSize;
					}
				}

				// The new Zip64 record goes after the copied records.
				if (zip64FieldStream != null)
				{
					newFieldsWriter.Write(zip64FieldStream.ToArray());
				}

				m_extraFields = newFieldsStream.ToArray();

				return dataInfoIsZip64;
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				if (zip64FieldWriter != null)
					zip64FieldWriter.Close();
				if (newFieldsWriter != null)
					newFieldsWriter.Close();
				if (oldFieldsReader != null)
					oldFieldsReader.Close();
			}
		}

		internal void WriteFileHeader(ZipStream zipStream, Stream baseStream, bool isCentralFileHeader)
		{
			// Runs first, so the extra field length and the version fields written below already
			// reflect Zip64.
			bool hasZip64Values = WriteZip64ValuesToExtraField(isCentralFileHeader);

			// A copied entry keeps its data descriptor, which its encryption header's check byte relies on.
			m_generalPurposeBitFlags = (ushort) (m_generalPurposeBitFlags & ((m_compressionMethod != (int) CompressionMethod.Stored ? 
				(int)(FromCompressionLevelToNumber(m_compressionLevel)) : 1) | (int) GeneralPurposeBitFlags.HasDataDescriptor));

			// Recorded before any byte is written, so it points at the signature.
			m_startOffset = baseStream.Position;

			BinaryWriter bw = new BinaryWriter(baseStream);

			bw.Write(isCentralFileHeader ? ZipFile.CentralFileHeaderSignature : ZipFile.LocalFileHeaderSignature);
			if (isCentralFileHeader)
			{
				bw.Write(m_versionMadeBy);
			}
			bw.Write(m_versionNeededToExtract);
			bw.Write(m_generalPurposeBitFlags);
			bw.Write(m_compressionMethod);
			bw.Write(m_lastModifiedFileTime);
			bw.Write(m_lastModifiedFileDate);
			bw.Write(m_crc32);
			if (!isCentralFileHeader)
			{
				// A local header with a Zip64 record puts the marker in both sizes, matching the
				// record, which then holds both.
				bw.Write(hasZip64Values ? ZipFile.ZIP64_MAGICVAL : (UInt32)m_compressedSize);
				bw.Write(hasZip64Values ? ZipFile.ZIP64_MAGICVAL : (UInt32)m_uncompressedSize);
			}
			else
			{
				// A central header marks each size separately, as its Zip64 record holds only the
				// oversize ones.
				bw.Write((UInt32) ( m_compressedSize > ZipFile.ZIP64_MAGICVAL - 1 ? ZipFile.ZIP64_MAGICVAL : m_compressedSize ));
				bw.Write((UInt32) ( m_uncompressedSize > ZipFile.ZIP64_MAGICVAL - 1 ? ZipFile.ZIP64_MAGICVAL : m_uncompressedSize ));
			}
			// Encoded with the same OEM encoding ReadHeader decodes with; the lengths are written
			// as 16-bit values.
			byte[] filename = OEMEncoding.sm_currentOemEncoding.GetBytes(m_filename);
			byte[] comment = OEMEncoding.sm_currentOemEncoding.GetBytes(m_comment);
			bw.Write((ushort)filename.Length);
			bw.Write((ushort)m_extraFields.Length);
			if (isCentralFileHeader)
			{
				bw.Write((ushort)comment.Length);
				bw.Write(m_physicalDiskNumberStart > ZipFile.ZIP64_MAGICVALFORDISK - 1 ? ZipFile.ZIP64_MAGICVALFORDISK : (UInt16) m_physicalDiskNumberStart );
				bw.Write(m_internalFileAttributes);
				bw.Write(m_externalFileAttributes);
				bw.Write(m_physicalRelativeOffset > ZipFile.ZIP64_MAGICVAL - 1 ? ZipFile.ZIP64_MAGICVAL : (UInt32) m_physicalRelativeOffset);
			}
			
			bw.Write(filename);
			bw.Write(m_extraFields);
			if (isCentralFileHeader)
			{
				bw.Write(comment);
			}
		}

		/// <summary>
		/// Streams one entry's data into baseStream, storing or deflating it, encrypting it for a
		/// standard-encrypted ZipFile, and reporting progress. It then sets m_crc32 and both sizes;
		/// a null fileData returns without changing any of them.
		/// </summary>
		internal void WriteFileData(ZipStream zipStream, Stream baseStream, Stream fileData)
		{
			if (fileData == null)
				return;

			try
			{
				// The CRC comes first because the standard encryption header's check byte is its
				// high byte.
				m_crc32 = Core.Crc32Generator.Compute(fileData, m_container);

				byte[] buffer = new byte[32768];
				int bytesRead;

				long totalBytesRead = 0;
				bool isZipFileAndEncrypted = ((ZipFile) m_container).IsEncrypted;

				EncryptionConfiguration encryptionConfiguration = null;
				if (isZipFileAndEncrypted)
				{
					encryptionConfiguration = new EncryptionConfiguration();
					encryptionConfiguration.m_encryptionType = this.Encryption;
					encryptionConfiguration.m_password = ((ZipFile) m_container).m_password;
				}

				// The level comes back from flag bits 1 and 2, which the constructor set.
				if (m_compressionMethod == (int) CompressionMethod.Deflated)
				{
					// In order to write start individual streams at 0 position.
					zipStream.m_compressionStream = new CompressionStream(
						baseStream, 
						FromNumberToCompressionLevel(m_generalPurposeBitFlags), false);
					// Set here too, so that the output of an empty file is encrypted as well.
					zipStream.m_compressionStream.m_encryptionConfiguration = encryptionConfiguration;
				}

				long originalFileLength = fileData.Length;

				// Data is always appended at the end of the base stream.
				if (baseStream.Position != baseStream.Length)
				{
					baseStream.Position = baseStream.Length;
				}

				m_dataStartOffset = baseStream.Position;

				// write password header if PKWare encryption
				if (encryptionConfiguration != null && encryptionConfiguration.m_encryptionType == EncryptionType.StandardEncryption)
				{
					// This resets the traditional key state from the password; the stored branch
					// below encrypts with that state without resetting it.
					WriteStandardEncryptionHeader(baseStream, encryptionConfiguration.m_password, m_crc32);
				}

				// Ensures the encryption configuration is assigned once, before the first
				// compressed write.
				bool zipStreamEncryptionSet = true;
				string itemFullName = m_container.FullName;

				while ((bytesRead = fileData.Read(buffer, 0, buffer.Length)) > 0)
				{
					if (m_compressionMethod == (int) CompressionMethod.Deflated)
					{
						if (zipStreamEncryptionSet)
						{
							zipStream.m_compressionStream.m_encryptionConfiguration = 
								encryptionConfiguration;
							zipStreamEncryptionSet = false;
						}

						zipStream.m_compressionStream.Write(buffer, 0, bytesRead);
					}
					else
					{
						if (encryptionConfiguration != null)
						{
							// only pkware encryption supported in write mode now
							if (encryptionConfiguration.m_encryptionType == EncryptionType.StandardEncryption)
							{
								// encrypt data directly to stream
								byte[] encryptedBuffer = new byte[bytesRead];
								// EncryptBlock works in place, so the bytes are copied before
								// encryption.
								Array.Copy(buffer, 0, encryptedBuffer, 0, bytesRead);
								TraditionalEncryption.EncryptBlock(encryptedBuffer, 0, bytesRead);
								baseStream.Write(encryptedBuffer, 0, bytesRead);
							}
							else
							{
								throw new ZipException("Only StandardEncryption is supported at this time.");
							}
						}
						else
						{
							baseStream.Write(buffer, 0, bytesRead);
						}
					}

					totalBytesRead += bytesRead;

					// The format puts the item index and count before the quoted name.
					m_container.m_archiveStream.m_archive.DoOnProgress(totalBytesRead, originalFileLength,
						string.Format("Adding item {1} of {2} ('{0}')",
						itemFullName, 
						m_container.m_archiveStream.m_itemIndex, m_container.m_archiveStream.m_itemCount));
				}

				if (m_compressionMethod == (int) CompressionMethod.Deflated)
				{
					// Flushes the remaining deflate output, so TotalOutput below is complete.
					zipStream.m_compressionStream.Finish();
				}

				// Deflated data counts the deflater output and stored data counts the input
				// length. Standard encryption adds the header length, so a stored 1000-byte file
				// counts as 1000 plus that length.
				m_compressedSize = (UInt64) (m_compressionMethod == (int) CompressionMethod.Deflated ?
					zipStream.m_compressionStream.m_deflater.TotalOutput() :
					fileData.Length) +
					(UInt64) (this.Encryption == EncryptionType.StandardEncryption ? GetDecryptionHeaderLength() : 0);
				m_uncompressedSize = (UInt64) fileData.Length;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Writes the encryption header that precedes encrypted data: random bytes whose last byte
		/// is the CRC's top byte, all encrypted with fresh keys. For example, a CRC of 0x1234ABCD
		/// gives a check byte of 0x12, and ReadFileData compares the decrypted byte against it.
		/// </summary>
		internal void WriteStandardEncryptionHeader(Stream baseStream, string password, long crcValue)
		{
			TraditionalEncryption.ResetPassword(password);

			byte[] buffer = new byte[GetDecryptionHeaderLength()];

			// generate some random bytes
			RandomNumberGenerator r = RandomNumberGenerator.Create();
			r.GetBytes(buffer);

			// write last check byte to be the MSB of crc32
			buffer[GetDecryptionHeaderLength()-1] = (byte) (crcValue >> 24);

			TraditionalEncryption.EncryptBlock(buffer, 0, buffer.Length);
			baseStream.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Passes an itemCount of zero, which only appears in the recovery progress text.
		/// </summary>
		internal ItemReadingResult ReadFileData(ZipStream zipStream, Stream baseStream, Stream targetStream, bool firstDisk)
		{
			return ReadFileData(zipStream, baseStream, targetStream, firstDisk, 0);
		}

		/// <summary>
		/// Extracts one entry into targetStream. It returns DiskRequired when a segment runs out,
		/// so it can be called again with firstDisk false; it returns CancelledByUser when the
		/// password prompt is cancelled, and SuccessfullyRead otherwise.
		/// </summary>
		internal ItemReadingResult ReadFileData(ZipStream zipStream, Stream baseStream, Stream targetStream, bool firstDisk, int itemCount)
		{
			byte passwordSource;

			ulong storedCompressedSize;

			try
			{
				// If the compressed size is 0, this is not a file, this is a folder.
				// If we do not do this check, the decompressor will throw an
				// error later, continuing to try to decompress further data.
				// The Stored Compression Method seems to block badly
				// when more bytes are asked for than actually available... Instead of a more graceful
				// failure, it waits for the input in the underlying stream, thus waiting for some data
				// that will never come.
				if (m_compressedSize > 0 && m_uncompressedSize > 0)
				{
					zipStream.m_decompressionStream = 
						new DecompressionStream(baseStream, false);

					// Only the first segment resets the running CRC and byte count, so later
					// segments keep accumulating into them.
					if (firstDisk)
					{
						zipStream.m_decompressionStream.m_encryptionConfiguration = null;

						zipStream.m_crc32.Reset();
						zipStream.m_operatedBytes = 0;
					}

					// Password sources are tried in rising order: 1 is the container password, 2
					// the last password that worked, 3 the archive password, and 4 the user
					// prompt. Each retry skips the sources already tried.
					passwordSource = 0;

					while (true)
					{
						// Every attempt rereads the local header, so the stream ends up at the
						// encryption header or the data.
						baseStream.Position = m_startOffset + 4;	// skip the local file header signature
						// Saved before ReadHeader, because a local header with a data descriptor
						// may hold zero sizes; this earlier value later locates the descriptor.
						storedCompressedSize = m_compressedSize;

						ReadHeader(new BinaryReader(baseStream), false);

						if (firstDisk && this.IsEncrypted)
						{
							string userPassword = "";
							bool cancelWithoutPassword = true;

							// handle encryption
							if (this.Encryption == EncryptionType.StandardEncryption)
							{
								// can(needs) to be done only once,
								// when operation successfully started;
								// reset to false if for some reason cannot decompress!
								zipStream.m_decompressionStream.m_encryptionConfiguration = 
									new EncryptionConfiguration();
								zipStream.m_decompressionStream.m_encryptionConfiguration.m_encryptionType = 
									this.Encryption;

								// A source whose password failed gives way to the next one.
								if (passwordSource < 0x01 && (((ZipFile) m_container).m_encryptedByMe || 
									(((ZipFile) m_container).m_password != null && ((ZipFile) m_container).m_password.Length > 0)))
								{
									zipStream.m_decompressionStream.m_encryptionConfiguration.m_password = 
										((ZipFile) m_container).m_password;
									passwordSource = 0x01;		// old password ready to use
								}
								else if (passwordSource < 0x02 && zipStream.m_archive.m_lastSuccesfulPassword.Length > 0)
								{
									zipStream.m_decompressionStream.m_encryptionConfiguration.m_password = 
										zipStream.m_archive.m_lastSuccesfulPassword;
									passwordSource = 0x02;		// last successful password ready to use
								}
								else if (passwordSource < 0x03 && zipStream.m_archive.m_password != null && zipStream.m_archive.m_password.Length > 0)
								{
									// global password is stored in the archive object, use that one
									zipStream.m_decompressionStream.m_encryptionConfiguration.m_password = 
										zipStream.m_archive.m_password;
									passwordSource = 0x03;		// same (global) password entered 
								}
								else
								{
									// Reached after every stored source has been tried or was
									// empty; a failed user password throws instead of looping.
									zipStream.m_archive.DoOnPasswordRequired(
										ref userPassword,
										m_filename,
										ref cancelWithoutPassword);
									passwordSource = 0x04;

									if (cancelWithoutPassword)
										return ItemReadingResult.CancelledByUser;

									if (userPassword == null || userPassword.Length == 0)
									{
										throw new ZipException(
											String.Format("'{0}': File can't be extracted because it is encrypted and password required.",
											m_filename));
									}

									zipStream.m_decompressionStream.m_encryptionConfiguration.m_password = userPassword;
								}

								TraditionalEncryption.ResetPassword(zipStream.m_decompressionStream.m_encryptionConfiguration.m_password);

								byte [] header = new byte[GetDecryptionHeaderLength()];
								// The encryption header sits right after the local header, where
								// ReadHeader left the stream.
								zipStream.m_decompressionStream.BaseStream.ReadExactly(header, 0, header.Length);
								TraditionalEncryption.DecryptBlock(header, 0, header.Length);            	

								// The check byte is the CRC's high byte, or the time's with a data descriptor.
								if (header[GetDecryptionHeaderLength()-1] != (byte) ((m_generalPurposeBitFlags & (int) GeneralPurposeBitFlags.HasDataDescriptor) != 0 ? (uint) m_lastModifiedFileTime >> 8 : m_crc32 >> 24))
								{
									if (passwordSource == 0x04)
									{
										throw new ZipException(
											String.Format("'{0}': Invalid password.",
											m_filename));
									}

									// The stored password is incorrect, ask for a new one

									// If the user entered a password before stored in the archive,
									// do not raise the PasswordRequired event to ask the user again, start with old password...
									switch(passwordSource)
									{
										// The remembered password is cleared, so later entries do
										// not try it first.
										case 0x02:
											// forget the last successful password since it is not correct now
											zipStream.m_archive.m_lastSuccesfulPassword = "";
											break;
										default:
											zipStream.m_archive.TraceError(
												String.Format("'{0}': Invalid password.", m_filename),
												MessageType.Warning);
											break;
									}
								}
								else
								{
									// Remembered, so the next encrypted entry tries it as source
									// 2.
									zipStream.m_archive.m_lastSuccesfulPassword = zipStream.m_decompressionStream.m_encryptionConfiguration.m_password;

									// everything is ok, we have the new password in the encryption configuration object,
									// we can extract data on next iteration.
									break;
								}
							}
							else
							{
								throw new ZipException(String.Format(
									"'{0}': This file is encrypted with Winzip AES Encryption. This version of devCompress.Net supports only Standard PKWare Encryption.",
									m_filename));
							}
						}
						else
						{
							break;
						}
					}

					switch((CompressionMethod) m_compressionMethod)
					{
						case CompressionMethod.Stored:
						{
							// Stored data is copied in 4 KB chunks and decrypted in place with the
							// keys left by the header check.
							int bufferSize = 4096;
							int bytesRead = 0;
							byte [] buffer = new byte[ bufferSize ];

							// we have to initialize m_remainingSize only once
							if (firstDisk)
							{
								m_remainingSize = (long) m_uncompressedSize;
							}

							// in database case, the max value is 64k, but this stream is also used 
							// for other formats, therefore this cast.
							while (m_remainingSize > 0)
							{
								bytesRead = (int) Math.Min(bufferSize, m_remainingSize);

								int read = baseStream.Read(buffer, 0, bytesRead);
								m_remainingSize -= read;

								zipStream.m_operatedBytes += read;

								zipStream.m_archive.DoOnProgress(
									zipStream.m_operatedBytes, 
									(long) m_uncompressedSize, 
									string.Format("Extracting item '{0}'.", m_filename));

								// may happen with multi segmented files,
								// obtain next segment and redo this function!
								if (read == 0 && m_remainingSize > 0)
								{
									return ItemReadingResult.DiskRequired;
								}

								if (IsEncrypted && Encryption == EncryptionType.StandardEncryption)
								{
									TraditionalEncryption.DecryptBlock(buffer, 0, read);
								}

								targetStream.Write(buffer, 0, read);
								zipStream.m_crc32.Compute(buffer, 0, read);
							}
						}
							break;
						case CompressionMethod.Deflated:
						{
							int bufferSize = 4096;
							int bytesRead = 0;
							byte [] buffer = new byte[ bufferSize ];

							while((bytesRead = zipStream.m_decompressionStream.Read(buffer, 0, buffer.Length)) > 0)
							{
								targetStream.Write(buffer, 0, bytesRead);
								zipStream.m_crc32.Compute(buffer, 0, bytesRead);

								// In recovery mode, progress follows the position in the base
								// stream instead of the entry size.
								if (zipStream.m_recovering)
								{
									zipStream.m_archive.DoOnProgress(
										baseStream.Position, baseStream.Length, 
										string.Format("Repairing zip archive ({0} items so far)", itemCount));
								}
								else
								{
									zipStream.m_operatedBytes += bytesRead;

									zipStream.m_archive.DoOnProgress(
										zipStream.m_operatedBytes, (long) m_uncompressedSize, 
										string.Format("Extracting item '{0}'.", m_filename));
								}

								// When the inflater wants more input at the end of the base
								// stream, a spanned archive asks for the next disk and any other
								// archive fails.
								if (!zipStream.m_decompressionStream.m_inflater.Done() &&
									zipStream.m_decompressionStream.m_inflater.NeedsInput() &&
									zipStream.m_decompressionStream.BaseStream.Position >= zipStream.m_decompressionStream.BaseStream.Length)
								{
									if (!zipStream.m_archive.m_spanned)
										throw new ZipException(string.Format("Item '{0}': the data ends before its deflate stream does.", m_filename));
									return ItemReadingResult.DiskRequired;
								}
							}

							if (!zipStream.m_decompressionStream.m_inflater.Done())
							{
								throw new ZipException("Inflater not finished!");
							}

							// Without a data descriptor, the header sizes are exact: the inflater
							// must consume the compressed size minus any encryption header and
							// produce exactly the uncompressed size.
							if ((m_generalPurposeBitFlags & (int) GeneralPurposeBitFlags.HasDataDescriptor) == 0 && 
								(zipStream.m_decompressionStream.m_inflater.TotalInput != (int)m_compressedSize - (this.IsEncrypted ? GetDecryptionHeaderLength() : 0) ||
								zipStream.m_decompressionStream.m_inflater.TotalOutput() != (int) m_uncompressedSize))
							{
								throw new ZipException("Size mismatch: " + m_compressedSize + ";" + m_uncompressedSize + " <-> " + 
									zipStream.m_decompressionStream.m_inflater.TotalInput + ";" + zipStream.m_decompressionStream.m_inflater.TotalOutput()
									);
							}
						}
							break;
						default:
							throw new ZipException("This version does not support strong encryption!");
					}

					if ((this.m_generalPurposeBitFlags & (int) GeneralPurposeBitFlags.HasDataDescriptor) > 0)
					{
						// The descriptor follows the data, so it is found from the data start plus
						// the compressed size saved before the local header was reread.
						baseStream.Position = m_dataStartOffset + (long) (storedCompressedSize);
						BinaryReader br = new BinaryReader(baseStream);

						UInt32 dataDescriptorSignature = br.ReadUInt32();
						if (dataDescriptorSignature != ZipFile.DataDescriptorSignature)
							throw new ZipException(string.Format("Data descriptor signature not found for item '{0}'!", m_filename));

						m_crc32 = br.ReadUInt32();
						// A Zip64 entry's descriptor holds 8-byte sizes.
						bool zip64 = m_versionNeededToExtract >= ZipFile.IdVersionNeededToExtractZip64;
						m_compressedSize = zip64 ? br.ReadUInt64() : br.ReadUInt32();
						m_uncompressedSize = zip64 ? br.ReadUInt64() : br.ReadUInt32();
					}

					// Only the low 32 bits are compared, and a stored CRC of zero skips the check.
					if ((zipStream.m_crc32.Checksum & 0xFFFFFFFF) != m_crc32 && m_crc32 > 0)
					{
						throw new ZipException(string.Format("Item '{0}': CRC mismatch.", m_filename));
					}
				}

				return ItemReadingResult.SuccessfullyRead;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Used for the header buffer and for every size correction made for standard encryption.
		/// </summary>
		internal int GetDecryptionHeaderLength()
		{
			return ZipConstants.CryptoHeaderSize;
		}
		#endregion

		/// <summary>
		/// Builds flag bits 0 to 2: bits 1 and 2 hold the level and bit 0 is always set. Fast gives
		/// 0x05, Superfast 0x07, Maximum 0x03, and any other level 0x01.
		/// </summary>
		internal ushort FromCompressionLevelToNumber(CompressionLevel level)
		{
			switch(level)
			{
				case CompressionLevel.Fast:
					return 0x04 + 0x01;	// fast compression and encryption bit
				case CompressionLevel.Superfast:
					return 0x06 + 0x01;	// super fast compression and encryption bit
				case CompressionLevel.Maximum:
					return 0x03;	// max compression and encryption bit
				default:
					return 0x01;	// normal compression, only the encryption bit
			}
		}

		/// <summary>
		/// Decodes bits 1 and 2 into a level: 0x02 means Maximum, 0x04 Fast, 0x06 Superfast, and 0
		/// Normal. It uses this handle's compression method rather than the argument, so any method
		/// other than Deflated yields NoCompression.
		/// </summary>
		internal CompressionLevel FromNumberToCompressionLevel(ushort generalPurposeBitFlags)
		{
			if (m_compressionMethod != (int) CompressionMethod.Deflated)
				return CompressionLevel.NoCompression;

			int cmpFlags = generalPurposeBitFlags & 0x06;

			switch(cmpFlags)
			{
				case 0x02:
					return CompressionLevel.Maximum;
				case 0x04:
					return CompressionLevel.Fast;
				case 0x06:
					return CompressionLevel.Superfast;
				default:
					return CompressionLevel.Normal;
			}
		}

		/// <summary>
		/// Copies the file's FileAttributes value, whose Directory flag is 0x10, the bit
		/// IsDirectory tests for an MS-DOS host.
		/// </summary>
		internal void SetFileAttributes(string filename)
		{
			FileInfo fi = new FileInfo(filename);

			m_externalFileAttributes = (uint) fi.Attributes;
		}
	}
}
