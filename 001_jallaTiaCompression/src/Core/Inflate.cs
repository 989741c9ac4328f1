/*
 * Inflates deflate data as a resumable state machine. Read calls Step until enough output is
 * waiting. Step records the input position, runs the work for the current state, and rewinds to
 * that mark when the input runs short. Decoded bytes wait in InflateOutput until Read copies them
 * out, and the checksum is computed at that point. For zlib and gzip, the header and trailer
 * states hand off to the stream decoder, and Verify compares its checksum and size with what was
 * produced.
 */
using System;

namespace jallaTia.Compression.Core
{
	/// <summary>
	/// Reads deflate data (stored, fixed and dynamic blocks), with a zlib or gzip header and
	/// trailer when asked, whose checksum and size it verifies. Each step is taken whole or, when
	/// the input runs short, not at all, so input may arrive in any pieces.
	/// </summary>
	internal class Inflate
	{
		private enum InflateState { Header, BlockHeader, Stored, Codes, Footer, Verify, Done }

		/// <summary>
		/// Indexed by length symbol minus 257; for example, symbol 265 is index 8, which gives base
		/// 11 with 1 extra bit, so lengths 11 to 12.
		/// </summary>
		private static readonly int[] sm_lengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
		private static readonly int[] sm_lengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
		/// <summary>
		/// Indexed by distance code; for example, code 4 gives base 5 with 1 extra bit, so
		/// distances 5 to 6.
		/// </summary>
		private static readonly int[] sm_distanceBase = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
		private static readonly int[] sm_distanceExtra = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };

		private InflateInput m_input = new InflateInput();
		private InflateOutput m_output;
		private IInflateStreamDecoder m_decoder;
		private IChecksumGenerator m_checksum;
		private InflateState m_state;
		private bool m_lastBlock;
		/// <summary>
		/// Set when the last step could not proceed for lack of input; SetInput clears it.
		/// </summary>
		private bool m_starved;
		/// <summary>
		/// Bytes of the current stored block still to be copied.
		/// </summary>
		private int m_storedRemaining;
		// Canonical decoding tables: how many codes have each length, and the symbols in code order.
		private int[] m_literalCounts;
		private int[] m_literalSymbols;
		private int[] m_distanceCounts;
		private int[] m_distanceSymbols;

		/// <summary>
		/// With NoHeader, the decoder and checksum stay null, so no checksum is kept, decoding
		/// starts at the first block header, and the last block leads straight to Done.
		/// </summary>
		public Inflate(CompressionStreamHeader header)
		{
			switch (header)
			{
				case CompressionStreamHeader.ZLibHeader:
					m_decoder = new ZLibDecoder(m_input);
					m_checksum = new Adler32Generator();
					break;
				case CompressionStreamHeader.GZipHeader:
					m_decoder = new GZipDecoder(m_input);
					m_checksum = new Crc32Generator();
					break;
			}
			m_output = new InflateOutput(m_checksum);
			m_state = m_decoder != null ? InflateState.Header : InflateState.BlockHeader;
		}

		public int TotalInput
		{
			get { return (int)m_input.TotalInput; }
		}

		public int TotalOutput()
		{
			return (int)m_output.TotalOutput;
		}

		public bool Done()
		{
			return m_state == InflateState.Done;
		}

		/// <summary>
		/// True when every byte made is out and the input is too short for the next step.
		/// </summary>
		public bool NeedsInput()
		{
			return m_state != InflateState.Done && m_output.Length == 0 && m_starved;
		}

		public void SetInput(byte[] buffer, int offset, int count)
		{
			m_input.AddInput(buffer, offset, count);
			m_starved = false;
		}

		/// <summary>
		/// Inflates into the buffer and gives the number of bytes written; 0 when done or when
		/// more input is needed.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			// Stops once count bytes are waiting or a step cannot proceed, so fewer than count
			// bytes may be copied.
			while (m_output.Length < count && Step())
			{
			}
			return m_output.CopyTo(buffer, offset, count);
		}

		private bool Step()
		{
			// Taken before every state; a block step that returns false is undone at the Reset
			// below, so it can be retried whole after SetInput.
			long[] mark = m_input.Mark();
			bool progress;
			switch (m_state)
			{
				case InflateState.Header:
					progress = m_decoder.ReadHeader();
					if (progress)
						m_state = InflateState.BlockHeader;
					m_starved = !progress;
					return progress;
				case InflateState.BlockHeader:
					progress = ReadBlockHeader();
					break;
				case InflateState.Stored:
					if (m_output.FreeBytes == 0)
						return false;
					progress = CopyStored();
					break;
				case InflateState.Codes:
					// A match writes up to 258 bytes.
					if (m_output.FreeBytes < 258)
						return false;
					progress = DecodeToken();
					break;
				case InflateState.Footer:
					progress = m_decoder.ReadFooter();
					if (progress)
						m_state = InflateState.Verify;
					m_starved = !progress;
					return progress;
				case InflateState.Verify:
					// The checksum covers the bytes copied out, so every byte must be out first.
					if (m_output.Length > 0)
						return false;
					// Passing true makes a checksum or size mismatch throw; returning false
					// afterwards ends Read's loop.
					m_decoder.Verify(m_checksum.Checksum, TotalOutput(), true);
					m_state = InflateState.Done;
					return false;
				default:
					return false;
			}
			if (!progress)
				m_input.Reset(mark);
			m_starved = !progress;
			return progress;
		}

		private void EndBlock()
		{
			// After the last block, a zlib or gzip stream still has its trailer to read.
			m_state = !m_lastBlock ? InflateState.BlockHeader : m_decoder != null ? InflateState.Footer : InflateState.Done;
		}

		private bool ReadBlockHeader()
		{
			// If the type's bits are short, the mark also rewinds this already-read final-block
			// bit.
			int last = m_input.ReadBits(1);
			int type = m_input.ReadBits(2);
			if (type < 0)
				return false;
			m_lastBlock = last == 1;
			switch (type)
			{
				case 0:
					// Stored data starts on a byte boundary; the 16-bit length is followed by its
					// ones' complement, so length 5 is paired with 0xFFFA.
					m_input.Align();
					int length = m_input.ReadBits(16);
					int complement = m_input.ReadBits(16);
					// Checking only the complement is enough, because a short read of the length
					// leaves no bytes for the complement either.
					if (complement < 0)
						return false;
					if (length != (~complement & 0xffff))
						throw new CompressionException("Invalid stored block length.");
					m_storedRemaining = length;
					m_state = InflateState.Stored;
					return true;
				case 1:
					Deflate.HuffmanTree.EnsureStaticCodes();
					BuildTable(Deflate.HuffmanTree.FixedLiteralLengthCodeLengths, 0, Deflate.StaticLiteralLengthCodeCount, out m_literalCounts, out m_literalSymbols);
					BuildTable(Deflate.HuffmanTree.FixedDistanceCodeLengths, 0, Deflate.StaticDistanceCodeCount, out m_distanceCounts, out m_distanceSymbols);
					m_state = InflateState.Codes;
					return true;
				case 2:
					if (!ReadDynamicTables())
						return false;
					m_state = InflateState.Codes;
					return true;
				default:
					throw new CompressionException("Invalid block type.");
			}
		}

		private bool ReadDynamicTables()
		{
			// A short read gives -1, so only the last count needs checking: -1 + 4 is 3, and any
			// earlier short read makes every later read short as well.
			int literals = m_input.ReadBits(5) + 257;
			int distances = m_input.ReadBits(5) + 1;
			int codeLengthCodes = m_input.ReadBits(4) + 4;
			if (codeLengthCodes < 4)
				return false;
			uint[] codeLengthLengths = new uint[Deflate.CodeLengthCodeCount];
			for (int i = 0; i < codeLengthCodes; i++)
			{
				int length = m_input.ReadBits(3);
				if (length < 0)
					return false;
				// Code-length code lengths arrive in a fixed permuted order, and those not sent
				// stay 0.
				codeLengthLengths[Deflate.CodeLengthAlphabetOrder[i]] = (uint)length;
			}
			int[] counts, symbols;
			BuildTable(codeLengthLengths, 0, codeLengthLengths.Length, out counts, out symbols);

			// Literal and distance lengths are read as one sequence, so a repeat may cross from
			// one table into the other.
			uint[] lengths = new uint[literals + distances];
			for (int index = 0; index < lengths.Length; )
			{
				int symbol = Decode(counts, symbols);
				if (symbol < 0)
					return false;
				if (symbol < 16)
				{
					lengths[index++] = (uint)symbol;
					continue;
				}
				uint repeated = 0;
				int repeat;
				// Symbol 16 repeats the previous length 3 to 6 times; 17 writes 3 to 10 zeros, and
				// 18 writes 11 to 138.
				if (symbol == 16)
				{
					if (index == 0)
						throw new CompressionException("Invalid code lengths.");
					repeated = lengths[index - 1];
					repeat = m_input.ReadBits(2) + 3;
				}
				else if (symbol == 17)
					repeat = m_input.ReadBits(3) + 3;
				else
					repeat = m_input.ReadBits(7) + 11;
				if (repeat < 3)
					return false;
				if (index + repeat > lengths.Length)
					throw new CompressionException("Invalid code lengths.");
				while (repeat-- > 0)
					lengths[index++] = repeated;
			}
			BuildTable(lengths, 0, literals, out m_literalCounts, out m_literalSymbols);
			BuildTable(lengths, literals, distances, out m_distanceCounts, out m_distanceSymbols);
			return true;
		}

		/// <summary>
		/// Sorts symbols by code length, then by symbol value. For example, lengths {2,1,3,3} give
		/// counts[1]=1, counts[2]=1 and counts[3]=2, and symbols {1,0,2,3}. Zero-length symbols are
		/// counted in counts[0] but left out of symbols.
		/// </summary>
		private static void BuildTable(uint[] lengths, int start, int count, out int[] counts, out int[] symbols)
		{
			counts = new int[Deflate.LiteralLengthMaxBitLength + 1];
			for (int i = 0; i < count; i++)
				counts[lengths[start + i]]++;
			int[] offsets = new int[counts.Length + 1];
			for (int length = 1; length < counts.Length; length++)
				offsets[length + 1] = offsets[length] + counts[length];
			symbols = new int[count];
			for (int i = 0; i < count; i++)
				if (lengths[start + i] != 0)
					symbols[offsets[lengths[start + i]]++] = i;
		}

		/// <summary>
		/// Reads one symbol bit by bit, from its canonical code; -1 when the input runs short.
		/// </summary>
		private int Decode(int[] counts, int[] symbols)
		{
			// code holds the bits read so far, first is the first canonical code of the current
			// length, and index is where that length's symbols start. With lengths {2,1,3,3}, bit
			// 0 decodes symbol 1, while bits 1 then 0 give code 2 against first 2 and decode
			// symbol 0.
			int code = 0, first = 0, index = 0;
			for (int length = 1; length < counts.Length; length++)
			{
				int bit = m_input.ReadBits(1);
				if (bit < 0)
					return -1;
				code |= bit;
				int count = counts[length];
				if (code - first < count)
					return symbols[index + code - first];
				index += count;
				first = (first + count) << 1;
				code <<= 1;
			}
			// No code of any allowed length matched the bits.
			throw new CompressionException("Invalid Huffman code.");
		}

		/// <summary>
		/// Copies what the input holds of a stored block; false only when nothing could be copied.
		/// </summary>
		private bool CopyStored()
		{
			// Bytes can be read with ReadBits(8) because the block header aligned the input.
			int copied = 0;
			int value;
			while (m_storedRemaining > 0 && m_output.FreeBytes > 0 && (value = m_input.ReadBits(8)) >= 0)
			{
				m_output.Write((byte)value);
				m_storedRemaining--;
				copied++;
			}
			if (m_storedRemaining == 0)
				EndBlock();
			// A zero-length stored block copies nothing, but the state change still counts as
			// progress.
			return copied > 0 || m_state != InflateState.Stored;
		}

		private bool DecodeToken()
		{
			int symbol = Decode(m_literalCounts, m_literalSymbols);
			if (symbol < 0)
				return false;
			if (symbol < 256)
			{
				m_output.Write((byte)symbol);
				return true;
			}
			if (symbol == Deflate.Eob)
			{
				EndBlock();
				return true;
			}
			symbol -= 257;
			if (symbol >= sm_lengthBase.Length)
				throw new CompressionException("Invalid length code.");
			// A short read in any part of the token returns false, and the mark rewinds the whole
			// token, including its length symbol.
			int extra = m_input.ReadBits(sm_lengthExtra[symbol]);
			int distanceCode = Decode(m_distanceCounts, m_distanceSymbols);
			if (extra < 0 || distanceCode < 0)
				return false;
			if (distanceCode >= sm_distanceBase.Length)
				throw new CompressionException("Invalid distance code.");
			int distanceExtra = m_input.ReadBits(sm_distanceExtra[distanceCode]);
			if (distanceExtra < 0)
				return false;
			int distance = sm_distanceBase[distanceCode] + distanceExtra;
			// The bytes copied out plus those still waiting are all the bytes produced, so a
			// distance cannot reach before the first of them.
			if (distance > m_output.TotalOutput + m_output.Length)
				throw new CompressionException("Invalid distance.");
			// Repeat copies byte by byte, so a distance shorter than the length repeats recent
			// bytes; distance 1 with length 4 writes the last byte four times.
			m_output.Repeat(sm_lengthBase[symbol] + extra, distance);
			return true;
		}
	}
}
