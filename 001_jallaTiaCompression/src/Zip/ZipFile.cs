/*
 * Represents one file entry in an archive. Its content can be read out to a stream, a named file
 * or a directory, and it can be replaced by removing the entry from its parent and adding a new
 * one under the same name. Each extraction overload funnels into ExtractTo(Stream, password). That
 * method stores the password on the item, asks the owning ZipStream to read the entry, and closes
 * the archive's streams afterwards even if the read throws.
 */
using System;
using System.IO;

namespace jallaTia.Compression.Zip
{
	public class ZipFile : ZipItem
	{
		internal const uint LocalFileHeaderSignature = ZipConstants.LocalFileHeaderSignature;
		internal const uint DataDescriptorSignature = ZipConstants.DataDescriptorSignature;
		internal const uint CentralFileHeaderSignature = ZipConstants.CentralFileHeaderSignature;
		internal const ushort IdVersionNeededToExtract = ZipConstants.VersionMadeBy;
		/// <summary>
		/// ZIP format version 4.5, the version needed to extract entries that use Zip64 fields.
		/// </summary>
		internal const ushort IdVersionNeededToExtractZip64 = 45;
		internal const uint ZIP64_MAGICVAL = 0xFFFFFFFF;
		internal const ushort ZIP64_MAGICVALFORDISK = 0xFFFF;

		internal string m_password = "";
		internal bool m_encryptedByMe = false;
		// The content of an item added or replaced since the archive was loaded or saved.
		internal Stream m_source;
		internal bool m_ownSource;

		internal ZipFile() : base()
		{
		}

		internal ZipFile(ZipStream archiveStream, ZipDirectory parent, string itemName) : base(archiveStream, parent, itemName)
		{
		}

		internal ZipFile(ZipStream archiveStream, ZipDirectory parent, string name, string path) : base(archiveStream, parent, name, path)
		{
		}
		
		/// <summary>
		/// The handle is consulted only when m_encryptedByMe is false.
		/// </summary>
		internal bool IsEncrypted
		{
			get
			{
				return m_encryptedByMe || ((ZipHandle)m_handle).IsEncrypted;
			}
		}

		public EncryptionType Encryption
		{
			get
			{
				return ((ZipHandle)m_handle).Encryption;
			}
		}

		public string Password
		{
			get
			{
				return m_password;
			}
		}

		public byte[] GetContent()
		{
			MemoryStream ms = new MemoryStream();
			// A read that was cancelled, for want of a right password, has no content to give.
			if(!ExtractTo(ms))
				throw new ZipException(string.Format("Item '{0}' was not read.", this.FullName));
			ms.Close();
			return ms.ToArray();
		}

		/// <summary>
		/// The password stays on the item after the call, and the directory overload later prefers
		/// it over its own argument.
		/// </summary>
		public bool ExtractTo(Stream targetStream, string password)
		{
			try
			{
				m_password = password;
				return m_archiveStream.ReadItem(this, targetStream);
			}
			finally
			{
				m_archiveStream.CloseStreams();
			}
		}

		public bool ExtractTo(string targetDirectory, bool overwrite, bool preserveDirectoryStructure, string password)
		{
			try
			{
				// For example, with target "out" and FullName "docs/a.txt", this gives
				// "out/docs/a.txt" with each '/' turned into the platform separator. Without
				// preserveDirectoryStructure, only m_name is joined to the target.
				string fullfilename = System.IO.Path.Combine(
					targetDirectory,
					(preserveDirectoryStructure?this.FullName:m_name)
                    ).Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);

				// Stops names such as "../x" or rooted paths from resolving outside the target
				// directory.
				if(!IsInsideDirectory(targetDirectory, fullfilename))
					throw new ZipException(string.Format("Item '{0}' would be extracted outside the target directory '{1}'.", this.FullName, targetDirectory));

				string targetFolder = System.IO.Path.GetDirectoryName(fullfilename);

				if(!System.IO.Directory.Exists(targetFolder))
					System.IO.Directory.CreateDirectory(targetFolder);

				
				if(System.IO.File.Exists(fullfilename))
				{
					if(overwrite)
					{
						try
						{
							// Resets the attributes first so that a read-only file can still be
							// deleted.
							System.IO.File.SetAttributes(fullfilename, FileAttributes.Normal);
							System.IO.File.Delete(fullfilename);
						}
						catch(Exception e)
						{
							throw new ZipException(string.Format("File '{0}' can't be overwritten. Error: {1}", fullfilename, e.Message));
						}
					}
					else
						return true;
				}
				else if(System.IO.Directory.Exists(fullfilename))
				{
					throw new System.InvalidOperationException(string.Format("A directory already exists named '{0}'.", fullfilename));
				}

				if(ExtractTo(fullfilename, (m_password!=null&&m_password.Length>0?m_password:password)))
				{
					m_archiveStream.m_archive.WriteLineToLog("File '{0}' is extracted to file '{1}'.", this.FullName, fullfilename);
					return true;
				}
				else
					return false;
			}
			catch(Exception e)
			{
				// Non-Zip exceptions are wrapped, with their full text in the message;
				// ZipExceptions pass through unchanged. Both kinds are traced before being thrown.
				ZipException e2 = (e is ZipException?e as ZipException:new ZipException(String.Format("An error occured while extracting item '{0}'. Error: {1}", this.FullName, e)));
				m_archiveStream.m_archive.TraceError(e2, MessageType.Error);
				throw e2;
			}
		}

		/// <summary>
		/// Returns true if file has successfully extracted.
		/// </summary>
		public bool ExtractTo(string targetFilename, string password)
		{
			// Stays false if extraction returns false or throws, so the finally block deletes the
			// partial file. A failed delete is only traced, so the original result or exception
			// still reaches the caller.
			bool success = false;
			// Create truncates, so an existing longer file keeps none of its old bytes.
			System.IO.Stream targetStream = System.IO.File.Create(targetFilename);
			try
			{
				return ((success=ExtractTo(targetStream, password)));
			}
			finally
			{
				if(targetStream!=null)
					targetStream.Close();

				if(!success)
				{
                    try
                    {
                        System.IO.File.Delete(targetFilename);
                    }
                    catch (Exception e)
                    {
                        m_archiveStream.m_archive.TraceError(String.Format("File '{0}': Couldn't be deleted. Error: {1}", targetFilename, e.Message), MessageType.Error);
                    }
				}
			}
		}

		public bool ExtractTo(System.IO.Stream targetStream)
		{
			return ExtractTo(targetStream, "");
		}

		/// <summary>
		/// For example, directory "out" under "/w" becomes "/w/out/", and "/w/out/../x" resolves to
		/// "/w/x", which fails. The added trailing separator keeps "/w/out2" from matching. A null
		/// or empty directory means the current one, and the comparison ignores case.
		/// </summary>
		private static bool IsInsideDirectory(string directory, string path)
		{
			string basePath = System.IO.Path.GetFullPath(directory == null || directory.Length == 0 ? "." : directory);
			if(!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				basePath += System.IO.Path.DirectorySeparatorChar;
			return System.IO.Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		public bool ExtractTo(string targetDirectory, bool overwrite, bool preserveDirectoryStructure)
		{
			return ExtractTo(targetDirectory, overwrite, preserveDirectoryStructure, "");
		}

		public bool ExtractTo(string targetFilename)
		{
			return ExtractTo(targetFilename, "");
		}
		
		/// <summary>
		/// The MemoryStream wraps the caller's array without copying it.
		/// </summary>
		public void SetContent(byte[] content)
		{
			SetContent(new MemoryStream(content));
		}

		/// <summary>
		/// The new content goes through the parent's AddFile under this entry's name, not into this
		/// object.
		/// </summary>
		public void SetContent(System.IO.Stream sourceStream)
		{
			m_parent.Remove(m_name);

			((ZipDirectory)m_parent).AddFile(sourceStream, m_name);
		}
	}
}
