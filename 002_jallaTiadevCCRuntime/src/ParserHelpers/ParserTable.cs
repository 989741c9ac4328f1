/*
 * Sparse two-level parser table that maps each row to a column Hashtable. Each cell holds either
 * an Int32 or an Int32[]. The static DeSerialize overloads decode base64 strings into one stream,
 * wrap it in a BinaryReader, and fill a fresh table through the instance Deserialize, which clears
 * the table first. Lookups return null, false or 0 for absent cells instead of throwing.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using jallaTia.devCC.Runtime.ParserHelpers;

namespace jallaTia.devCC.Runtime.ParserHelpers
{
	public class ParserTable 
	{
		internal Hashtable m_table  = new Hashtable();

		public ParserTable()
		{
		}

		public object this[Int32 row, Int32 column]
		{
			get
			{
				Hashtable cols = (Hashtable)m_table[row];
				if (cols == null)
				{
					return null;
				}
				return cols[column];
			}
			set
			{
				Hashtable cols = (Hashtable)m_table[row];
				if (cols == null)
				{
					// Rows are created on the first write to them.
					m_table[row] = cols = new Hashtable();
				}
				cols[column] = value;
			}
		}

		public Hashtable Table
		{
			get
			{
				return m_table;
			}
		}

		internal bool Exists(Int32 row, Int32 column)
		{
			Hashtable cols = (Hashtable)m_table[row];
			if (cols == null)
			{
				return false;
			}
			object action = cols[column];
			if (action == null)
			{
				return false;
			}
			return true;
		}

		internal Hashtable GetRow(Int32 row)
		{
			if (m_table.ContainsKey(row))
			{
				return (Hashtable)m_table[row];
			}
			else
			{
				return null;
			}
		}
		
		internal Int32[] GetActions(Int32 row, Int32 column)
		{
			Hashtable cols = (Hashtable)m_table[row];
			if (cols == null)
			{
				return null;
			}
			object action = cols[column];
			if (action == null || !(action is Int32[]))
			{
				return null;
			}
			return (Int32[])action;
		}

		/// <summary>
		/// A missing cell reads as 0; a cell holding an Int32[] makes the cast throw.
		/// </summary>
		internal Int32 GetInt32(Int32 row, Int32 column)
		{
			Hashtable cols = (Hashtable)m_table[row];
			if (cols == null)
			{
				return 0;
			}
			object action = cols[column];
			if (action == null)
			{
				return 0;
			}
			return (Int32)action;
		}

		public void Clear()
		{
			m_table.Clear();
		}

		public void Deserialize(BinaryReader reader)
		{
			Clear();
			// Reads row records until PeekChar reports -1 at the end of the stream.
			while (reader.PeekChar() > -1)
			{
				Int32 row = reader.ReadInt32();
				Int32 cols = reader.ReadInt32();
				// A row with zero columns gets no entry, so GetRow returns null for it.
				if (cols > 0)
				{
					Hashtable columns = new Hashtable();
					Table[row] = columns;
					for (Int32 k = 0; k < cols; k++)
					{
						Int32 column = reader.ReadInt32();
						Int32 actions = reader.ReadInt32();
						// Int32.MinValue flags an array: a length follows, then that many ints.
						// For example, row 5, 1 column, column 2, MinValue, 2, 7, 9 sets [5,2] to
						// {7, 9}.
						if (actions == Int32.MinValue)
						{
                            actions = reader.ReadInt32();
                            Int32[] a = new Int32[actions];
							for (Int32 z = 0; z < actions; z++)
							{
								a[z] = reader.ReadInt32();
							}
							columns[column] = a;
						}
						else
						{
							columns[column] = actions;
						}
					}
				}
			}
		}

		public static ParserTable DeSerialize(string serializedTable, Encoding encoding)
		{
			return DeSerialize(new String[]{serializedTable}, encoding);
		}
		
		public static ParserTable DeSerialize(String[] serializedTable, Encoding encoding) 
		{
			MemoryStream stream = new MemoryStream();
			if (serializedTable != null)
			{
				foreach (String source in serializedTable)
				{
					if (source != null)
					{
						// Chunks are appended in order, so a table split across several strings is
						// rebuilt as one byte sequence; null entries are skipped.
						byte[] dest = Convert.FromBase64String(source);
						stream.Write(dest, 0, dest.Length);
					}
				}
			}
			// Rewinds after writing; without this the reader starts at the end and yields an empty
			// table.
			stream.Seek(0, SeekOrigin.Begin);
			return DeSerialize(stream, encoding);
		}

		public static ParserTable DeSerialize(Stream stream, Encoding encoding)
		{
			return DeSerialize(new BinaryReader(stream, encoding));
		}

		public static ParserTable DeSerialize(BinaryReader reader)
		{
			ParserTable t = new ParserTable();
			t.Deserialize(reader);
			return t;
		}
	}
}
