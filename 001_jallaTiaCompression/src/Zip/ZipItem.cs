/*
 * Represents one named entry of an archive: a file, a ZipDirectory, or the ZipArchive itself. The
 * name and path use the archive's m_pathSeparator, are validated through the owning ZipStream, and
 * are compared using its case and culture settings. Metadata properties read and write m_handle
 * when it is a ZipHandle and otherwise return fixed defaults or ignore the write.
 */
using System;
using System.IO;
using System.Collections;

namespace jallaTia.Compression.Zip
{
	public class ZipItem
	{
		#region Data Members

		internal string m_name;
		internal string m_path;
		internal ZipDirectory m_parent;
		internal ZipStream m_archiveStream;
		/// <summary>
		/// Metadata source: when it is a ZipHandle, the date, CRC, sizes, comment and disk number
		/// come from it.
		/// </summary>
		internal object m_handle = null;

		#endregion

		#region Constructor

		internal ZipItem()
		{
		}

		internal ZipItem(ZipStream archiveStream, ZipDirectory parent, string name, string path)
		{
			m_archiveStream = archiveStream;
			m_parent = parent;
			
			m_archiveStream.ValidateName(name);
			
			m_name = name;
			m_path = path;
		}

		internal ZipItem(ZipStream archiveStream, ZipDirectory parent, string itemName)
		{
			m_archiveStream = archiveStream;
			m_parent = parent;
			AssignName(itemName);
		}

		#endregion

		#region Properties
		public string Path
		{
			get { return m_path; }
		}

		public string Name
		{
			get { return m_name; }
			// Checks the parent for a duplicate only when the new name differs under the archive's
			// case rules. Renaming to the same name, or changing only its case when case is
			// ignored, passes without that check.
			set
			{
				m_archiveStream.ValidateName(value);

				if (String.Compare(m_name, value, m_archiveStream.m_ignoreCase, m_archiveStream.m_cultureInfo) != 0)
				{
					if (m_parent != null && m_parent.IndexOf(value) >= 0)
						throw new InvalidOperationException(String.Format("An item with the name '{0}' already exists!", value));
				}

				m_name = value;
			}
		}

		public string FullName
		{
			get
			{
				if (m_path != null && m_path.Length > 0)
				{
					// Joins path and name with exactly one separator: with '/', both "docs" and
					// "docs/" plus "a.txt" give "docs/a.txt".
					return (m_path.EndsWith("" + m_archiveStream.m_pathSeparator) ? m_path : m_path + m_archiveStream.m_pathSeparator) + m_name;
				}
				else
					return m_name;
			}
		}

		public DateTime LastModified
		{
			get
			{
				if (m_handle is ZipHandle)
					return ((ZipHandle)m_handle).DateTime;
				return DateTime.MinValue;
			}
		}

		public CompressionMethod CompressionMethod
		{
			get
			{
				// The archive keeps its own method field, entries convert the handle's UInt16, and
				// other items report Stored.
				if (this is ZipArchive)
					return ((ZipArchive)this).m_compressionMethod;
				else if (m_handle is ZipHandle)
					return (CompressionMethod)((ZipHandle)m_handle).m_compressionMethod;
				else
					return CompressionMethod.Stored;
			}
			set
			{
				if (this is ZipArchive)
					((ZipArchive)this).m_compressionMethod = value;
				else if (m_handle is ZipHandle)
					((ZipHandle)m_handle).m_compressionMethod = (UInt16)value;
			}
		}

		public Int64 Crc32
		{
			get
			{
				if (m_handle is ZipHandle)
					return (Int64)((ZipHandle)m_handle).m_crc32;
				return 0;
			}
			set
			{
				if (m_handle is ZipHandle)
					((ZipHandle)m_handle).m_crc32 = (UInt32)value;
			}
		}

		public Int64 CompressedSize
		{
			get
			{
				if (m_handle is ZipHandle)
					return (Int64)((ZipHandle)m_handle).m_compressedSize;
				return 0;
			}
		}

		public Int64 Size
		{
			get
			{
				if (m_handle is ZipHandle)
					return (Int64)((ZipHandle)m_handle).m_uncompressedSize;
				return 0;
			}
		}

		public int CompressionRatio
		{
			get
			{
				// Percentage saved, truncated and clamped at 0; for example, Size 1000 and
				// CompressedSize 250 give 75. When the compressed data is larger, the result is 0.
				int ratio = Size > 0 ? (int)(((float)Size - (float)CompressedSize) / (float)Size * 100) : 0;
				return ratio > 0 ? ratio : 0;
			}
		}

		public String Comment
		{
			get
			{
				if (m_handle is ZipHandle)
					return ((ZipHandle)m_handle).m_comment;
				return "";
			}
			set
			{
				if (m_handle is ZipHandle)
					((ZipHandle)m_handle).m_comment = value;
			}
		}

		public int DiskNumber
		{
			get
			{
				if (m_handle is ZipHandle)
					return ((ZipHandle)m_handle).m_diskNumberStart;
				return -2;
			}
		}

		public ZipItem Parent
		{
			get { return m_parent; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Trims trailing separators and splits the name into its last segment and a folder path
		/// that ends with a separator. With '/', "a/b/c.txt" gives name "c.txt" and path "a/b/". A
		/// ZipDirectory given "a/b/" gets name "b/" and path "a/".
		/// </summary>
		internal void AssignName(string itemName)
		{
			itemName = ("" + itemName).TrimEnd(m_archiveStream.m_pathSeparator, System.IO.Path.DirectorySeparatorChar);
		
			m_name = System.IO.Path.GetFileName(("" + itemName).TrimEnd(m_archiveStream.m_pathSeparator, System.IO.Path.DirectorySeparatorChar));
		
			m_archiveStream.ValidateName(m_name);

			m_path = System.IO.Path.GetDirectoryName(itemName).Replace(System.IO.Path.DirectorySeparatorChar, m_archiveStream.m_pathSeparator);

			if (m_path != null && m_path.Length > 0 && !m_path.EndsWith("" + m_archiveStream.m_pathSeparator))
				m_path += m_archiveStream.m_pathSeparator;

			if (this is ZipDirectory && m_name != null && m_name.Length > 0 && !m_name.EndsWith("" + m_archiveStream.m_pathSeparator))
				m_name += m_archiveStream.m_pathSeparator;
		}

		/// <summary>
		/// Returns where the useful part of path starts: -1 for null or empty, the file-name start
		/// when relativePath is set ("dir/sub/a.txt" gives 8), the root length for rooted paths,
		/// and otherwise 0.
		/// </summary>
		internal int GetStartIndex(string path, bool relativePath, bool isDirectory)
		{
			if (path == null || path.Length == 0)
				return -1;

			if (relativePath)
				return path.Length - System.IO.Path.GetFileName(path).Length;
			else if (System.IO.Path.IsPathRooted(path))
				return System.IO.Path.GetPathRoot(path).Length;
			else
				return 0;
		}

		/// <summary>
		/// Adds only this item; containers can override it to add their children as well.
		/// </summary>
		internal virtual void FlatOutItems(ArrayList flatList)
		{
			flatList.Add(this);
		}

		/// <summary>
		/// Remove the item from its container archive
		/// </summary>
		public void Remove()
		{
			if (m_archiveStream.m_archive.m_spanned)
				throw new ZipException("You can't add to or remove from a spanned zip archive.");

			// An item without a parent is neither removed nor logged.
			if (m_parent != null)
			{
				m_parent.Remove(m_name);
				m_archiveStream.m_archive.WriteLineToLog("Item '{0}' is removed from the archive.", this.FullName);
			}
		}

		#endregion
	}
}
