/*
 * Carries an item name, a password and a cancel flag; a handler can replace Password and set
 * Cancel, while Itemname stays read-only.
 */
using System;

namespace jallaTia.Compression.Zip
{
	public class ZipEncryptionEventArgs : EventArgs
	{
		internal string m_password;
		internal string m_itemname;
		internal bool m_cancel;

		public string Password
		{
			get { return m_password; }
			set { m_password = value; }
		}

		public string Itemname
		{
			get { return m_itemname; }
		}

		public bool Cancel
		{
			get { return m_cancel; }
			set { m_cancel = value; }
		}

		public ZipEncryptionEventArgs(string password, string itemname, bool cancel)
		{
			m_password = password;
			m_itemname = itemname;
			m_cancel = cancel;
		}
	}
}
