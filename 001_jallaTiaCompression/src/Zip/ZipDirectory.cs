using System;
using System.IO;
using System.Collections;

namespace jallaTia.Compression.Zip
{
	/// <summary>
	/// A folder of the archive, holding files and folders; names given to its Add methods are
	/// relative to it.
	/// </summary>
	public class ZipDirectory : ZipItem
	{
		internal ArrayList m_items = new ArrayList();

		internal ZipDirectory() : base()
		{
		}

		internal ZipDirectory(ZipStream archiveStream, ZipDirectory parent, string itemName) : base(archiveStream, parent, itemName)
		{
		}

		public int Count
		{
			get { return m_items.Count; }
		}

		public ZipItem this[int index]
		{
			get { return (ZipItem)m_items[index]; }
		}

		/// <summary>
		/// The item of this name (a folder's name ends with '/'), or null.
		/// </summary>
		public ZipItem this[string name]
		{
			get
			{
				int index = IndexOf(name);
				return index < 0 ? null : (ZipItem)m_items[index];
			}
		}

		public int IndexOf(string name)
		{
			for (int i = 0; i < m_items.Count; i++)
			{
				if (String.Compare(((ZipItem)m_items[i]).m_name, name, m_archiveStream.m_ignoreCase, m_archiveStream.m_cultureInfo) == 0)
					return i;
			}
			return -1;
		}

		public void Remove(string name)
		{
			if (m_archiveStream.m_archive.m_spanned)
				throw new ZipException("You can't add to or remove from a spanned zip archive.");
			int index = IndexOf(name);
			if (index >= 0)
				m_items.RemoveAt(index);
		}

		/// <summary>
		/// Adds a file read from the stream when the archive is saved, replacing an item of the
		/// same name.
		/// </summary>
		public ZipFile AddFile(Stream sourceStream, string name)
		{
			if (m_archiveStream.m_archive.m_spanned)
				throw new ZipException("You can't add to or remove from a spanned zip archive.");
			string fullName = EntryName(name);
			ZipDirectory parent = m_archiveStream.GetDirectory(fullName.Substring(0, fullName.LastIndexOf('/') + 1));
			ZipFile file = new ZipFile(m_archiveStream, parent, fullName);
			parent.Remove(file.m_name);
			ZipHandle handle = new ZipHandle(file, fullName);
			file.m_handle = handle;
			file.m_source = sourceStream;
			ZipArchive archive = m_archiveStream.m_archive;
			if (archive.IsEncrypted)
			{
				file.m_encryptedByMe = true;
				file.m_password = archive.m_password;
				handle.Encryption = archive.m_encryption;
			}
			parent.m_items.Add(file);
			archive.WriteLineToLog("Item '{0}' is added to the archive.", file.FullName);
			return file;
		}

		/// <summary>
		/// Adds a file from disk, named as RelativePath says, with its date and attributes.
		/// </summary>
		public ZipFile AddFile(string path)
		{
			return AddFile(path, path.Substring(GetStartIndex(path, m_archiveStream.m_archive.m_relativePath, false)));
		}

		private ZipFile AddFile(string path, string name)
		{
			ZipFile file = AddFile(File.OpenRead(path), name);
			file.m_ownSource = true;
			((ZipHandle)file.m_handle).SetFileAttributes(path);
			((ZipHandle)file.m_handle).DateTime = File.GetLastWriteTime(path);
			return file;
		}

		/// <summary>
		/// Adds a folder from disk with its files and folders, named as RelativePath says.
		/// </summary>
		public ZipDirectory AddDirectory(string path)
		{
			path = path.TrimEnd(System.IO.Path.DirectorySeparatorChar);
			return AddDirectory(path, path.Substring(GetStartIndex(path, m_archiveStream.m_archive.m_relativePath, true)));
		}

		private ZipDirectory AddDirectory(string path, string name)
		{
			if (m_archiveStream.m_archive.m_spanned)
				throw new ZipException("You can't add to or remove from a spanned zip archive.");
			ZipDirectory directory = m_archiveStream.GetDirectory(EntryName(name) + m_archiveStream.m_pathSeparator);
			if (directory.m_handle == null)
			{
				ZipHandle handle = new ZipHandle(directory, directory.FullName);
				handle.SetFileAttributes(path);
				handle.DateTime = Directory.GetLastWriteTime(path);
				directory.m_handle = handle;
			}
			foreach (string file in Directory.GetFiles(path))
				directory.AddFile(file, System.IO.Path.GetFileName(file));
			foreach (string folder in Directory.GetDirectories(path))
				directory.AddDirectory(folder, System.IO.Path.GetFileName(folder));
			return directory;
		}

		/// <summary>
		/// The entry name of a name relative to this folder, with '/' between its parts.
		/// </summary>
		private string EntryName(string name)
		{
			name = name.Replace(System.IO.Path.DirectorySeparatorChar, m_archiveStream.m_pathSeparator);
			return this is ZipArchive ? name : FullName + name;
		}

		/// <summary>
		/// Lists the items to write: this folder when it is an entry, then its contents.
		/// </summary>
		internal override void FlatOutItems(ArrayList flatList)
		{
			if (m_handle != null)
				flatList.Add(this);
			foreach (ZipItem item in m_items)
				item.FlatOutItems(flatList);
		}
	}
}
