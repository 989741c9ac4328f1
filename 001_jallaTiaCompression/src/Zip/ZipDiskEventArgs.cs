/*
 * Carries the disk number, the reason and a file name for a disk request; a handler can change
 * FileName and can set Cancel.
 */
using System;

namespace jallaTia.Compression.Zip
{
	public class ZipDiskEventArgs : EventArgs
	{
		#region Internal Data
		internal int m_diskNumber;
		internal DiskRequirementReason m_reason;
		internal string m_fileName;
		/// <summary>
		/// False unless a handler sets it.
		/// </summary>
		internal bool m_cancel;
		#endregion

		public ZipDiskEventArgs(int diskNumber, DiskRequirementReason reason, string filename)
		{
			m_diskNumber = diskNumber;
			m_reason = reason;
			m_fileName = filename;
		}

		public int DiskNumber
		{
			get { return m_diskNumber; }
		}

		public DiskRequirementReason Reason
		{
			get { return m_reason; }
		}

		public string FileName
		{
			get { return m_fileName; }
			set { m_fileName = value; }
		}

		public bool Cancel
		{
			get { return m_cancel; }
			set { m_cancel = value; }
		}
	}
}
