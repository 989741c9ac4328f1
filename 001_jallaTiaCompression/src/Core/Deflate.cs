/*
 * Compresses a byte stream into DEFLATE blocks, optionally wrapped in a zlib or gzip header and
 * footer, and can resume whenever the caller's output buffer fills. Feed hands over an input
 * slice, and GetOutput moves it into the sliding window, checksums it and turns it into tokens or
 * stored-byte counts. When a block fills, or when Finish is called, the state machine in
 * Finish(byte[], bool, out int) takes over. Each state writes its part only if the output has
 * room, otherwise it returns false, so a later call picks up in the same state. The token buffers,
 * trees and resume indices are shared across these calls, and Reset clears them for the next
 * block.
 */
using System;

namespace jallaTia.Compression.Core
{
	internal partial class Deflate
	{
		// static literal/length tree
		public const int LiteralLengthCodeCount = 286;
		public const int StaticLiteralLengthCodeCount = 288;
		public const int LiteralLengthMaxBitLength = 15;
		// distance tree
		public const int DistanceCodeCount = 30;
		public const int StaticDistanceCodeCount = 32;
		public const int DistanceCodeMaxBitLength = 15;
		// code length tree
		public const int CodeLengthCodeCount = 19;
		public const int CodeLengthCodeMaxBitLength = 7;
		// constants
		public const int MaxTokenCount = 65536;
		public const int MaxStoredBlock = 65535;
		public const int Eob = 256;
		public const int RepeatCodeLength3_6Times = 16;
		public const int RepeatCodeLength3_10Times = 17;
		public const int RepeatCodeLength11_138Times = 18;
		// Bit 5 of the zlib FLG byte marks a preset dictionary
		public const int ZLibPresetDictionary = 32;
		public const int ZLibDeflateCompressionMethod = 8;
		public const int MaxWindowBits = 15;


		// states
		public enum DeflateState
		{
			
			WriteStreamHeader = 0,
			WaitForFinish = 1,
			DetermineBlockType = 2,
			WriteDynamicHeader = 3,
			WriteLiteralLengthTree = 4,
			WriteDistanceTree = 5,
			WriteFixedHeader = 6,
			WriteStoredHeader = 7,
			Compress = 8,
			Store = 9,
			FinishBlock = 10,
			WriteStreamFooter = 11,
			Done = 12,
		}
		
		private DeflateInput		m_input;
		private DeflateWindow		m_window;
	    private DeflateToken		m_currentToken;
		private DeflateOutput		m_output;
	
		private CompressionLevel			m_compressionLevel;
		private CompressionStreamHeader		m_header;
		
		private IChecksumGenerator			m_checksumGenerator;
		private DeflateState				m_state = DeflateState.WaitForFinish;
		
		/// <summary>
		/// Parallel token arrays indexed by token number. A distance of int.MaxValue marks a
		/// literal or EOB in the literal/length slot; any other distance makes the slot a match
		/// length.
		/// </summary>
		private int[]					m_literalLengthBuffer;
		private int[]					m_distanceBuffer;
		
		/// <summary>
		/// Next free token slot; in stored mode it counts raw bytes instead, since no tokens are
		/// written.
		/// </summary>
		private int						m_tokenCount = 0;
		
		HuffmanTree					m_literalLengthTree;
		HuffmanTree					m_distanceTree;
		HuffmanTree					m_codeLengthTree;

		private int							m_literalCodeIndex;
		private int							m_distanceCodeIndex;

		/// <summary>
		/// Next token Compress will emit, kept across calls so an interrupted block resumes where
		/// the output ran out.
		/// </summary>
		private int							m_tokenIndex;
		/// <summary>
		/// Bytes of the current stored block already copied to output; reaching 65535 closes that
		/// stored block.
		/// </summary>
		private int							m_storeIndex;
		/// <summary>
		/// Input bytes belonging to the current block; m_overallInputs holds those of finished
		/// blocks, and the gzip footer writes their sum.
		/// </summary>
		private int							m_totalInput;

		private bool						m_useTokensToStore = false;
		private int							m_overallInputs;

		/// <summary>
		/// Extra-bit total added into the block-size estimates in DetermineBlockType; Reset zeroes
		/// it per block.
		/// </summary>
		private int							m_requiredExtraBits;
		private int							m_literalTreeEntries;
		private int							m_distanceTreeEntries;
		
		private InflateOutput				m_storeOutput;
		/// <summary>
		/// Only checksummed into the zlib header as the dictionary id; its bytes are never
		/// compressed here.
		/// </summary>
		private byte[]						m_zlibDictionary;

		
		public Deflate(CompressionLevel	compressionLevel) : this(compressionLevel, CompressionStreamHeader.NoHeader, null)
		{
		}

		public Deflate(	CompressionLevel		compressionLevel,
						CompressionStreamHeader	header,
						byte[]					zlibDictionary)
		{
			
			m_compressionLevel	= compressionLevel;
			m_header			= header;
			m_zlibDictionary	= zlibDictionary;

			m_overallInputs = 0;
			
			m_input				= new DeflateInput();
			m_output			= new DeflateOutput();
			m_window			= new DeflateWindow(compressionLevel);
			
			m_currentToken		= new DeflateToken();
			
			// Stored-only mode never builds trees or token buffers, which is why Reset and the
			// block-type path test the level before touching them.
			if(compressionLevel != CompressionLevel.NoCompression)
			{
				m_distanceBuffer		= new int[MaxTokenCount+1];
				m_literalLengthTree		= new HuffmanTree(LiteralLengthCodeCount, LiteralLengthMaxBitLength);
				m_distanceTree			= new HuffmanTree(DistanceCodeCount, DistanceCodeMaxBitLength);
				m_codeLengthTree		= new HuffmanTree(CodeLengthCodeCount, CodeLengthCodeMaxBitLength);
				
				m_literalLengthBuffer	= new int[MaxTokenCount+1];
			}
			
			// Only framed streams start in WriteStreamHeader and get a checksum generator; with
			// NoHeader the generator stays null and GetOutput skips checksumming.
			switch(m_header)
			{
				case CompressionStreamHeader.NoHeader		:
					m_state = DeflateState.WaitForFinish;
					break;
				case CompressionStreamHeader.ZLibHeader		:
					m_checksumGenerator = new Adler32Generator();
					m_state	= DeflateState.WriteStreamHeader;
					break;
				case CompressionStreamHeader.GZipHeader		:
					m_checksumGenerator = new Crc32Generator();
					m_state = DeflateState.WriteStreamHeader;
					break;
			}
		}
		

		/// <summary>
		/// A block is closed after 65535 tokens, which is one less than the buffers hold, leaving a
		/// slot for the EOB token. Without compression a block holds no more than the window keeps
		/// after a slide, so Store still finds its bytes there.
		/// </summary>
		public bool Full
		{
			get
			{
				return (m_tokenCount >= (m_compressionLevel == CompressionLevel.NoCompression ? DeflateWindow.WindowSize : MaxStoredBlock)); 
			}
		}
		
		/// <summary>
		/// Free slots left in the current block: with compression, 65536 minus m_tokenCount, so 100
		/// posted tokens leave 65436.
		/// </summary>
		public int AvailableToken
		{
			get
			{
				return ((m_compressionLevel == CompressionLevel.NoCompression ? DeflateWindow.WindowSize : MaxTokenCount) - m_tokenCount); 
			}
		}
		
		/// <summary>
		/// Input counts as pending while Feed's slice is unconsumed or the window still holds bytes
		/// not yet tokenised.
		/// </summary>
		public bool HasPendingInput()
		{
			if(m_input.Length == 0)
			{
				if(m_window == null)
				{
					return false;
				}
				return m_window.AvailableData > 0;
			}
			
			return true;
		}

		public int TotalOutput()
		{
			return m_output.TotalOutput;
		}
		
		/// <summary>
		/// Prepares for the next block. The current block's input moves into m_overallInputs before
		/// m_totalInput is cleared, so the gzip size still covers every block.
		/// </summary>
		public void Reset()
		{
			m_tokenCount 		= 0;
			m_tokenIndex 		= 0;
			m_state				= DeflateState.WaitForFinish;
			
			m_overallInputs		+= m_totalInput;
			
			m_totalInput		= 0;
			
			m_storeIndex		= 0;

			if(m_compressionLevel != CompressionLevel.NoCompression)
			{
				m_literalLengthTree.Reset();
				m_distanceTree.Reset();
				m_codeLengthTree.Reset();

				m_literalCodeIndex			= 0;
				m_distanceCodeIndex			= 0;
				m_requiredExtraBits			= 0;
			}
		}
		
		/// <summary>
		/// Returns a non-zero length only when a full block was flushed into outputBuffer;
		/// otherwise the input is just absorbed into the window and 0 comes back.
		/// </summary>
		public int GetOutput(byte[] outputBuffer)
		{
			int	outputLength = 0;
			
			// A full block whose output did not fit last time is resumed here first, since Full
			// stays true until Done resets the token count.
			if(this.Full)
			{
				this.Finish(outputBuffer, false, out outputLength);
				return outputLength;
			}
			
			// Only as much input as the window can take is moved; the rest stays in m_input for
			// the next call.
			int		length = Math.Min(m_input.Length, m_window.FreeSpace);
			
			if(length > 0)
			{
				m_window.PostInput(m_input.Buffer, m_input.Position, length);
				
				// The checksum runs over the raw input bytes as they enter the window, before any
				// compression.
				if(m_checksumGenerator != null)
				{
					m_checksumGenerator.Compute(m_input.Buffer, m_input.Position, length);
				}
				m_input.Consume(length);
			}

			// Stored mode leaves the bytes in the window and only counts them, because Store later
			// copies them straight from the window.
			if(m_compressionLevel == CompressionLevel.NoCompression)
			{
				while(m_window.AvailableData > 0 && this.AvailableToken > 0)
				{
					length = Math.Min(m_window.AvailableData, this.AvailableToken);
					
					this.PostStoredData(length);
					
					m_window.Consume(length);
				}
			}
			else
			{
				// Tokenising stops as soon as the block is full, so the buffers never pass 65535
				// tokens before the EOB is added.
				while(m_window.AvailableData > 0)
				{
					if(this.Full)
					{
						break;
					}
					
					m_window.NextToken(m_currentToken);
					
					this.PostToken(m_currentToken);
				}
			}
			
			if(this.Full)
			{
				this.Finish(outputBuffer, false, out outputLength);
				return outputLength;
			}
			
			return 0;
		}

		/// <summary>
		/// Keeps a reference to the caller's array and overwrites any unconsumed remainder of an
		/// earlier Feed, so the buffer must stay untouched until HasPendingInput turns false.
		/// </summary>
		public void Feed(byte[] buffer, int offset, int count)
		{
			m_input.Buffer	= buffer;
			m_input.Position= offset;
			m_input.Length	= count;
		}


		/// <summary>
		/// Callers repeat this until it returns true: pending input is drained one GetOutput step
		/// at a time first, and only then is the last block written.
		/// </summary>
		public bool Finish(byte[] outputBuffer, out int outputLength)
		{
			if(this.HasPendingInput())
			{
				outputLength = this.GetOutput(outputBuffer);
				return false;
			}
			return Finish(outputBuffer, true, out outputLength);
		}
		
		public bool Finish(byte[] output, bool lastBlock, out int outputLength)
		{
			// set the output buffer
			m_output.Reset(output, false);
			
			// States whose step returns false ran out of output space. The loop then stops with
			// the state unchanged, and the next call resumes it in a fresh buffer.
			bool	busy = true;
			
			while(busy)
			{
				switch(m_state)
				{
					case DeflateState.WriteStreamHeader		:
						busy = WriteStreamHeader();
						break;

					// WaitForFinish and DetermineBlockType only pick the next state and write
					// nothing, so busy stays true and the loop continues.
					case DeflateState.WaitForFinish			:
						InitFinish();
						break;
					case DeflateState.DetermineBlockType	:
						DetermineBlockType();
						break;
					case DeflateState.WriteDynamicHeader	:
						busy = WriteDynamicHeader(lastBlock);
						break;
					case DeflateState.WriteLiteralLengthTree:
						busy = WriteLiteralLengthTree();
						break;
					case DeflateState.WriteDistanceTree		:
						busy = WriteDistanceTree();
						break;
					case DeflateState.WriteFixedHeader		:
						busy = WriteFixedHeader(lastBlock);
						break;
					case DeflateState.Compress				:
						busy = Compress();
						break;
					case DeflateState.WriteStoredHeader		:
						busy = WriteStoredHeader(lastBlock);
						break;
					case DeflateState.Store					:
						busy = Store();
						break;
					case DeflateState.FinishBlock			:
						busy = FinishBlock(lastBlock);
						break;
					case DeflateState.WriteStreamFooter		:
						busy = WriteStreamFooter();
						break;
					// Done resets the block state, so a caller who keeps calling after a non-last
					// block starts the next block at WaitForFinish.
					case DeflateState.Done					:
						Done();
						outputLength = m_output.Position;
						return true;
				}
			}
			// Reports the bytes written so far even though the block is not yet complete.
			outputLength = m_output.Position;
			return false;
		}
		
		/// <summary>
		/// In stored mode a byte counts as one token, so Full and AvailableToken measure raw bytes.
		/// </summary>
		private void PostStoredData(int length)
		{
			m_tokenCount += length;
			m_totalInput += length;
		}
		
		/// <summary>
		/// The EOB is counted in the literal/length frequencies before the trees are built, so it
		/// always gets a code.
		/// </summary>
		private void PostEobToken()
		{
			m_literalLengthBuffer[m_tokenCount] = Eob;
			m_distanceBuffer[m_tokenCount] = int.MaxValue;
			
			m_literalLengthTree.Frequencies[Eob]++;
			m_tokenCount ++;
		}
		
		/// <summary>
		/// The last block is padded to a byte boundary before any footer. With no bit left in the
		/// buffer it waits, returning false, for the next output buffer.
		/// </summary>
		private bool FinishBlock(bool lastBlock)
		{
			if(lastBlock)
			{
				if(m_output.GetAvailableBits() > 0)
				{
					m_output.Align();
				}
				else
				{
					return false;
				}
				if(m_header != CompressionStreamHeader.NoHeader)
				{
					m_state = DeflateState.WriteStreamFooter;
				}
				else
				{
					m_state = DeflateState.Done;
				}
			}
			else
			{
				m_state = DeflateState.Done;
			}
			
			return true;
		}
		
		private bool WriteStreamHeader()
		{
			switch(m_header)
			{
				case CompressionStreamHeader.ZLibHeader:
				{
					// Two header bytes, plus four more for the dictionary's Adler-32 when a preset
					// dictionary is present.
					int		streamHeaderBits = m_zlibDictionary != null ? 16 + 32 : 16;
					
					if(m_output.GetAvailableBits() < streamHeaderBits)
					{
						return false;
					}
					
					// | CMF | FLG | DICTIONARY CHECKSUM (optional) |
					
					// Window size = 15 - 8 = 7 (Maximum), deflate method
					int cmf = (((MaxWindowBits - 8) << 4) | ZLibDeflateCompressionMethod) << 8;
					
					// clevel - depending on the compression level
					int clevel = ((int)m_compressionLevel - 1) >> 1;
					// The compression level is mapped to the two-bit FLEVEL field; anything
					// outside 0..3 falls back to 3.
					if(clevel < 0 || clevel > 3)
						clevel = 3;

					// Example: CMF 0x78 with FLEVEL 2 gives 0x7880 = 30848; 30848 % 31 = 3, so 28
					// is added, giving 0x789C.
					cmf |= clevel << 6;

					if(m_zlibDictionary != null)
						cmf |= ZLibPresetDictionary;

					// fcheck ensures that CMF * 256 + FLG is a multiple of 31
					cmf += 31 - (cmf % 31);

					// Put CMF and FLG in stream
					m_output.Write((ushort)cmf, true);
				
					// Put adler checksum when we have a dictionary
					if(m_zlibDictionary != null)
					{
						// The Adler-32 of the dictionary bytes is taken from the stream's own
						// generator, written high half first, and the generator is reset
						// afterwards.
						m_checksumGenerator.Compute(m_zlibDictionary, 0, m_zlibDictionary.Length);
						int adler32Checksum = (int)m_checksumGenerator.Checksum;
						// Write higher 2 bytes first
						m_output.Write((ushort)(adler32Checksum >> 16), true);
						m_output.Write((ushort)(adler32Checksum & 0xffff), true);
						m_checksumGenerator.Reset();
					}
				}

					m_state = DeflateState.WaitForFinish;
					break;
				
				case CompressionStreamHeader.GZipHeader:
				{
					// Ten bytes: two magic bytes, the method, a zero flag byte, four zero time
					// bytes, XFL and OS.
					if(m_output.GetAvailableBits() < 80)
						return false;
					
					// Magic number
					m_output.Write((byte)31);
					m_output.Write((byte)139);
					// Compression method: deflate
					m_output.Write((byte)8);
					
					// No flags, no modification time
					m_output.Write(new byte[5]);
					
					// XFL is 2 for the highest levels and 4 for all others.
					if(m_compressionLevel >= CompressionLevel.Highest)
						m_output.Write((byte)2);
					else
						m_output.Write((byte)4);
					// operating system =0 (again one byte, but ignored)
					m_output.Write((byte)0);
					
					m_state = DeflateState.WaitForFinish;
					break;
				}
				default:
					m_state = DeflateState.WaitForFinish;
					break;
			}
			
			return true;
		}
		
		/// <summary>
		/// Runs after FinishBlock has aligned the last block, so the trailer starts on a byte
		/// boundary.
		/// </summary>
		private bool WriteStreamFooter()
		{
			switch(m_header)
			{
				case CompressionStreamHeader.ZLibHeader:
					
					// Adler-32 checksum, most significant byte first
					if(m_output.GetAvailableBits() < 32)
					{
						return false;
					}
					m_output.Write((int)m_checksumGenerator.Checksum, true);
					m_state = DeflateState.Done;
					return true;

				case CompressionStreamHeader.GZipHeader:
					// CRC32 + size of data
					if(m_output.GetAvailableBits() < 64)
					{
						return false;
					}
					// gzip puts CRC-32 and then the input size least significant byte first,
					// unlike zlib's big-endian Adler-32.
					m_output.Write((int)m_checksumGenerator.Checksum, false);
					m_output.Write(m_overallInputs+m_totalInput, false);
					m_state = DeflateState.Done;
					return true;

				default:
					m_state = DeflateState.Done;
					return true;
			}
		}
		
		/// <summary>
		/// Only the stored path is possible without compression, because the trees and token
		/// buffers were never allocated.
		/// </summary>
		private void InitFinish()
		{
			if(m_compressionLevel != CompressionLevel.NoCompression)
			{
				m_state = DeflateState.DetermineBlockType;
			}
			else
			{
				m_state = DeflateState.WriteStoredHeader;
			}
		}


		
		/// <summary>
		/// A stored block carries at most 65535 bytes, so a longer m_totalInput is split. Store
		/// comes back here for each further part.
		/// </summary>
		private bool WriteStoredHeader(bool lastBlock)
		{
			int length = Math.Min(m_totalInput, MaxStoredBlock);
			
			// The three block-type bits, up to seven padding bits and the 32 bits of LEN and NLEN
			// must all fit before anything is written.
			if(m_output.GetAvailableBits() > 40)
			{
				// Block type code
				m_output.WriteBits((lastBlock ? 1u : 0u), 3);

				// align for length stuff
				m_output.Align();
				
				// length of block
				m_output.Write((ushort)length, false);
	
				// one's complement of length
				m_output.Write((ushort)(~length), false);
				
				if(m_useTokensToStore && (m_storeOutput == null))
				{
					m_storeOutput	= new InflateOutput(null);
				}
				
				m_state			= DeflateState.Store;
				return true;
			}
			return false;
		}
		
		private bool Store()
		{
			try
			{
				if(m_useTokensToStore)
				{
					while(m_tokenIndex < m_tokenCount)
					{
							
						int literalOrLength	= m_literalLengthBuffer[m_tokenIndex];
						int	distance		= m_distanceBuffer[m_tokenIndex];
						
						m_tokenIndex ++;
						
						if(distance != int.MaxValue)
							m_storeOutput.Repeat(literalOrLength+3, distance+1);
						else
							if(literalOrLength != Eob)
								m_storeOutput.Write((byte)literalOrLength);

						if(m_storeOutput.FreeBytes < 0x204 || m_storeOutput.Length >= MaxStoredBlock - m_storeIndex)
						{
							if(ConsumeStoreOutput())
							{
								return true;
							}
							if(m_storeOutput.Length > 0)
							{
								return false;
							}
						}
					}
					
					if(m_tokenIndex >= m_tokenCount)
					{
						if(ConsumeStoreOutput())
						{
							return true;
						}
						if(m_storeOutput.Length > 0)
						{
							return false;
						}

						m_state		= DeflateState.FinishBlock;
						return true;
					}
				}
				else
				{
					// Copies from the window in chunks limited by the 65535-byte block cap, the
					// free output space and the bytes still unsent.
					if(m_storeIndex < m_totalInput)
					{
						// copy as much as we can and is required
						int	length = Math.Min(MaxStoredBlock - m_storeIndex, Math.Min(m_output.GetAvailableSpace(), m_totalInput - m_storeIndex));
				
						// The block's bytes are the last m_totalInput bytes before the window
						// position. This is why DetermineBlockType picks stored only when that
						// many bytes sit consecutively in the window.
						m_output.Write(m_window.Window, m_window.Position - m_totalInput + m_storeIndex, length);
						
						m_storeIndex += length;
				
						// A full 65535-byte block is closed. Its bytes move from the pending
						// count to the overall one, and a new header is requested if input remains.
						if(m_storeIndex >= MaxStoredBlock)
						{
							// store index got to maximum, reset it
							m_storeIndex	= 0;
							// Example: 70000 input bytes. After 65535 are copied, m_totalInput
							// becomes 4465, and the next offset is Position - 4465 + 0, the same
							// spot that Position - 70000 + 65535 gave before.
							m_totalInput	-= MaxStoredBlock;
							m_overallInputs	+= MaxStoredBlock;

							if(m_totalInput > 0)
							{
								// we have more input to consume, write another store header
								m_state		= DeflateState.WriteStoredHeader;

								return true;
							}
						}
					}
					
					// Every byte of the block is out, so the block closes, with alignment and
					// footer if it is the last one.
					if(m_storeIndex >= m_totalInput)
					{
						m_state		= DeflateState.FinishBlock;
						return true;
					}
				}
			}
			catch(Exception exception)
			{
				throw exception;
			}
			return false;
		}
		
		private bool ConsumeStoreOutput()
		{
			int length = Math.Min(MaxStoredBlock - m_storeIndex, Math.Min(m_output.GetAvailableSpace(), m_storeOutput.Length));
			if(length > 0)
			{
				length = m_storeOutput.CopyTo(m_output, length, true);
				m_storeIndex += length;
			}

			if(m_storeIndex >= MaxStoredBlock)
			{
				// store index got to maximum, reset it
				m_storeIndex	= 0;
				m_totalInput	-= MaxStoredBlock;
				m_overallInputs	+= MaxStoredBlock;

				if(m_totalInput > 0)
				{
					// we have more input to consume, write another store header
					m_state		= DeflateState.WriteStoredHeader;

					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Order in which the code-length alphabet's own lengths are written in a dynamic header,
		/// so entries that are usually zero come last and can be dropped.
		/// </summary>
		public static int[] CodeLengthAlphabetOrder	= new int[]
													{
														16, 17, 18,
														 0,
														 8,  7
													,	 9,  6, 10,
														 5, 11,  4,
														12,  3, 13,
														 2, 14,  1,
														15
													};
		
		private static object sm_lock				= new object();


		/// <summary>
		/// Estimates the block size as dynamic Huffman, fixed Huffman and stored, then sets the
		/// state for the smallest that is usable.
		/// </summary>
		private void DetermineBlockType()
		{
			// EOB is posted first so its frequency is part of every estimate and Compress emits it
			// as the block's last token.
			PostEobToken();
			
			int dynamicHeaderBits	= int.MaxValue;
			
			// If either tree fails to build, dynamicHeaderBits stays int.MaxValue and the dynamic
			// encoding can never win.
			if(m_literalLengthTree.BuildCodes() && m_distanceTree.BuildCodes())
			{
				m_literalLengthTree.ParticipateCodeLengthTree(m_codeLengthTree);
				m_distanceTree.ParticipateCodeLengthTree(m_codeLengthTree);
				if(m_codeLengthTree.BuildCodes())
				{
					// Finds how many code-length-code lengths must be sent, at least 4. Example:
					// if the last non-zero entry is at order index 15, 16 lengths are sent.
					int treeLengthOrderIndex = 4;
					
					for(int i = CodeLengthCodeCount - 1;i > treeLengthOrderIndex;i--)
					{
						if(m_codeLengthTree.CodeLengths[CodeLengthAlphabetOrder[i]] > 0)
						{
							treeLengthOrderIndex = i + 1;
							break;
						}
					}
					
					// 3 bits per code-length entry, the 5+5+4 HLIT/HDIST/HCLEN bits and the 3-bit
					// block header.
					int codeLengthTableSize = (treeLengthOrderIndex * 3) + 5 + 5 + 4 + 3;
					
					// Sums the header, both run-length coded tree definitions, the coded tokens
					// and the extra bits.
					dynamicHeaderBits	= 
							codeLengthTableSize
							+ m_literalLengthTree.GetTreeDefinitionSize(m_codeLengthTree, out m_literalTreeEntries)
							+ m_distanceTree.GetTreeDefinitionSize(m_codeLengthTree, out m_distanceTreeEntries)
							+ m_literalLengthTree.GetEncodedLength()
							+ m_distanceTree.GetEncodedLength()
							+ m_requiredExtraBits
							+ 3;
				}
			}

			// Must come before the fixed estimate and before WriteFixedHeader, which both read the
			// shared static arrays.
			HuffmanTree.EnsureStaticCodes();
			
			int fixedHeaderBits		=
						m_literalLengthTree.GetEncodedLength(HuffmanTree.FixedLiteralLengthCodeLengths)
						+ m_distanceTree.GetEncodedLength(HuffmanTree.FixedDistanceCodeLengths)
						+ m_requiredExtraBits
						+ 3;
			
			// Stored costs eight bits per input byte plus the block header. Example: 100 bytes
			// give 803 bits.
			int storeHeaderBits		= (m_totalInput) * 8 + 3;

			// Stored wins only when it beats both Huffman estimates and the data is still
			// consecutive in the window; otherwise fixed is used whenever it is not worse than
			// dynamic.
			if(storeHeaderBits < dynamicHeaderBits)
			{
				if(storeHeaderBits < fixedHeaderBits)
				{
					// sometimes fixed huffman codes with type 01
					// could be better than those store blocks with 000
					// therefore we allow store block if it is really a
					// lot better than fixed code
					// I noticed this behaviour than a large input of data
					// has bad compression only lile 1%, but we could just
					// add a store block to the current fixed/dynamic output knowing
					// that the store block will occupy maybe 1-3% more room.
					// in the end we exchange a bad compression with a store
					// block of course when the output block is already > window size
					if(m_totalInput <= m_window.ConsequtiveData)
					{
						// Here the raw bytes can be copied straight from the window, as Store
						// requires.
						m_state = DeflateState.WriteStoredHeader;
						return;
					}
				}
				m_state = DeflateState.WriteFixedHeader;
				return;
			}
			
			if(dynamicHeaderBits < fixedHeaderBits)
			{
				m_state = DeflateState.WriteDynamicHeader;
				return;
			}
			m_state = DeflateState.WriteFixedHeader;
		}
		
		/// <summary>
		/// Recomputes the same entry count as DetermineBlockType, since HCLEN and the number of
		/// 3-bit lengths that follow must agree.
		/// </summary>
		private bool WriteDynamicHeader(bool lastBlock)
		{
			int treeLengthOrderIndex = 4;
			
			for(int i = CodeLengthCodeCount - 1;i > treeLengthOrderIndex;i--)
			{
				if(m_codeLengthTree.CodeLengths[CodeLengthAlphabetOrder[i]] > 0)
				{
					treeLengthOrderIndex = i + 1;
					break;
				}
			}
			
			int codeLengthTableSize = (treeLengthOrderIndex * 3) + 5 + 5 + 4 + 3;
			
			// The whole fixed part, including all the 3-bit lengths, is written at once, so the
			// space check covers all of it.
			if(m_output.GetAvailableBits() > codeLengthTableSize)
			{
				
				// last block flag
				m_output.WriteBits(lastBlock ? 1 : 0u, 1);
				//	Block type code
				m_output.WriteBits(2u, 2);
				
				//	Literal/Length code number
				m_output.WriteBits((uint)(m_literalLengthTree.CodeCount - 257), 5);
				//	Distance code number
				m_output.WriteBits((uint)(m_distanceTree.CodeCount - 1), 5);
				//	Code lengths code number (- 4)
				m_output.WriteBits((uint)(treeLengthOrderIndex - 4), 4);
				
				// Lengths go out in CodeLengthAlphabetOrder order, three bits each, and the
				// dropped trailing entries are taken as zero.
				for(int i = 0;i < treeLengthOrderIndex;i++)
				{
					m_output.WriteBits(m_codeLengthTree.CodeLengths[CodeLengthAlphabetOrder[i]], 3);
				}
				
				m_state = DeflateState.WriteLiteralLengthTree;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// m_literalCodeIndex survives between calls, so a tree cut short by a full buffer
		/// continues at the run where it stopped; Reset zeroes it per block.
		/// </summary>
		private bool WriteLiteralLengthTree()
		{
			if(m_literalLengthTree.EmitCodeLengths(m_codeLengthTree, m_output, ref m_literalCodeIndex))
			{
				m_state = DeflateState.WriteDistanceTree;
				return true;
			}
			return false;
		}
		
		private bool WriteDistanceTree()
		{
			if(m_distanceTree.EmitCodeLengths(m_codeLengthTree, m_output, ref m_distanceCodeIndex))
			{
				m_state = DeflateState.Compress;
				return true;
			}
			return false;
		}
		
		
		/// <summary>
		/// The trees take the shared static fixed arrays here, so Compress reads the fixed codes
		/// through the same Codes and CodeLengths properties.
		/// </summary>
		private bool WriteFixedHeader(bool lastBlock)
		{
			if(m_output.GetAvailableBits() >= 3)
			{
				m_output.WriteBits(lastBlock ? 1 : 0u, 1);
				
				//	Block type code (01)
				m_output.WriteBits(1u, 2);
				
				m_literalLengthTree.SetFixedCodes(HuffmanTree.FixedLiteralLengthCodeLengths, HuffmanTree.FixedLiteralLengthCodes);
				m_distanceTree.SetFixedCodes(HuffmanTree.FixedDistanceCodeLengths, HuffmanTree.FixedDistanceCodes);
				
				m_state = DeflateState.Compress;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Takes the match length minus 3 (0..255), the form Store's Repeat(literalOrLength+3, ...)
		/// undoes. Example: 10, a match of 13, halves once to 5 while the code rises to 261, giving
		/// 266; 255 maps straight to 285.
		/// </summary>
		public static int CalculateLengthCode(int length)
		{
			if(length == 255)
				return 285;
			
			int code = 257;
			
			while(length >= 8)
			{
				code += 4;
				length = length >> 1;
			}
			
			return (code + length);
		}
		
		/// <summary>
		/// Takes the distance minus 1. Example: 10, a distance of 11, halves twice to 2 while the
		/// code reaches 4, giving 6.
		/// </summary>
		public static int CalculateDistanceCode(int distance)
		{
			int code = 0;
			
			while(distance >= 4)
			{
				code = code + 2;
				distance = distance >> 1;
			}
			
			return code + distance;
		}
		
		/// <summary>
		/// Emits the buffered tokens with the current trees. A token is written only when all of
		/// its bits fit, so a buffer change never splits a token.
		/// </summary>
		private bool Compress()
		{
			// This is the budget for the whole call and is reduced by each token written.
			int outputBitsAvailable	= m_output.GetAvailableBits();
			
			while(m_tokenIndex < m_tokenCount)
			{
				int		tokenBits;
				
				int		literalOrLength	= m_literalLengthBuffer[m_tokenIndex];
				int		distance		= m_distanceBuffer[m_tokenIndex];
				
				// EOB has distance int.MaxValue and so goes through the literal branch with its
				// own code.
				if(distance != int.MaxValue)
				{
					//	length/distance pair
					
					int		length		= literalOrLength;
					
					//	calculate the length code
					
					int	lengthCode		= CalculateLengthCode(length);
					int lengthCodeBits	= (int)m_literalLengthTree.CodeLengths[lengthCode];
					int	lengthBitsLength= 0;
					
					if(lengthCode < 285)
					{
						// Codes 261 and below carry no extra bits and each later group of four
						// adds one. Example: 266 gives (266 - 261) / 4 = 1 bit.
						lengthBitsLength = Math.Max(0, (lengthCode - 261) / 4);
					}
					
					int distanceCode		= CalculateDistanceCode(distance);
					int distanceCodeBits	= (int)m_distanceTree.CodeLengths[distanceCode];
					// Distance codes gain one extra bit for each pair above code 2. Example: code
					// 6 gives 6 / 2 - 1 = 2 bits.
					int distanceBitsLength	= Math.Max(0, (distanceCode / 2) - 1);
					
					tokenBits = lengthCodeBits + lengthBitsLength + distanceCodeBits + distanceBitsLength;
					
					// Leaves m_tokenIndex on this token, so the next call retries it in a fresh
					// buffer.
					if(tokenBits > outputBitsAvailable)
					{
						break;
					}

					m_output.WriteBits(m_literalLengthTree.Codes[lengthCode], lengthCodeBits);
					if(lengthBitsLength > 0)
					{
						// WriteBits keeps only the low bits, so the full value carries the extra
						// bits.
						m_output.WriteBits((uint)length, lengthBitsLength);
					}

					m_output.WriteBits(m_distanceTree.Codes[distanceCode], distanceCodeBits);
					if(distanceBitsLength > 0)
					{
						// Example: distance value 10 (11) has code 6 with 2 extra bits, 10 & 3 =
						// 2, and the code's base of 9 plus 2 gives 11.
						m_output.WriteBits((uint)distance, distanceBitsLength);
					}
					
					outputBitsAvailable -= tokenBits;
				}
				else
				{
					//	literal
					tokenBits = (int)m_literalLengthTree.CodeLengths[literalOrLength];
					
					if(tokenBits > outputBitsAvailable)
					{
						break;
					}
					
					m_output.WriteBits(m_literalLengthTree.Codes[literalOrLength], tokenBits);
					
					outputBitsAvailable -= tokenBits;
				}
				
				m_tokenIndex ++;
			}
			
			// The block counts as complete only once every token, EOB included, has been written.
			if(m_tokenIndex >= m_tokenCount)
			{
				m_state = DeflateState.FinishBlock;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Finishing any block clears the per-block state, including the token count that Full
		/// checks.
		/// </summary>
		private void Done()
		{
			Reset();
		}

		public partial class HuffmanTree
		{
			/// <summary>
			/// Number of symbols; the frequency and code-length arrays have this size.
			/// </summary>
			private int			m_codeCount;
			private int			m_maxBitLength;
			private uint[]		m_frequencies;
			private uint[]		m_codes;
			private uint[]		m_codeLengths;
			/// <summary>
			/// How many symbols have each bit length, indexed 0..m_maxBitLength.
			/// </summary>
			private int[]		m_codeLengthFrequency;

			/// <summary>
			/// Canonical fixed codes shared by all instances. They are null until EnsureStaticCodes
			/// runs.
			/// </summary>
			public static uint[]	FixedLiteralLengthCodes;
			public static uint[]	FixedLiteralLengthCodeLengths;
			public static uint[]	FixedDistanceCodes;
			public static uint[]	FixedDistanceCodeLengths;

			private static object	sm_syncRoot					= new object();
			private static bool		sm_staticCodesConstructed	= false;

			public HuffmanTree(int codeCount, int maxBitLength)
			{
				m_codeCount				= codeCount;
				m_maxBitLength			= maxBitLength;
				m_frequencies			= new uint[codeCount];
				m_codeLengths			= new uint[codeCount];
				m_codeLengthFrequency	= new int[m_maxBitLength + 1];

				Reset();
			}

			public uint[] Frequencies
			{
				get
				{
					return m_frequencies;
				}
			}

			public uint[] CodeLengths
			{
				get
				{
					return m_codeLengths;
				}
			}

			public uint[] Codes
			{
				get
				{
					return m_codes;
				}
			}

			public int CodeCount
			{
				get
				{
					return m_codeCount;
				}
			}

			/// <summary>
			/// Clears only the counts; code lengths and codes stay until the next build or
			/// SetFixedCodes replaces them.
			/// </summary>
			public void Reset()
			{
				for(int i = 0;i < m_frequencies.Length;i++)
				{
					m_frequencies[i] = 0;
				}
				for(int i = 0;i < m_codeLengthFrequency.Length;i++)
				{
					m_codeLengthFrequency[i] = 0;
				}
			}

			/// <summary>
			/// Assigns each node its depth: it gets the parent's length plus one, then both
			/// children recurse; -1 marks a missing child.
			/// </summary>
			private static void UpdateBitLength(uint[] bitLengths, int[] firstNodes, int[] secondNodes, int index, int parentBitLength)
			{
				parentBitLength++;
				bitLengths[index] = (uint)parentBitLength;

				if(firstNodes[index] > -1)
				{
					UpdateBitLength(bitLengths, firstNodes, secondNodes, firstNodes[index], parentBitLength);
				}
				if(secondNodes[index] > -1)
				{
					UpdateBitLength(bitLengths, firstNodes, secondNodes, secondNodes[index], parentBitLength);
				}
			}

			/// <summary>
			/// Fails when fewer than two symbols have a non-zero frequency, so no pair can be
			/// merged.
			/// </summary>
			private static bool GetLowestIndices(uint[] frequencies, out int first, out int second)
			{
				first	= FindLowestFrequencyIndex(frequencies, -1);
				second	= FindLowestFrequencyIndex(frequencies, first);

				return first >= 0 && second >= 0;
			}

			/// <summary>
			/// Zero frequencies are skipped. On ties the lower index wins because the test is
			/// strict, and -1 comes back when nothing qualifies.
			/// </summary>
			private static int FindLowestFrequencyIndex(uint[] frequencies, int skipIndex)
			{
				int		lowestIndex		= -1;
				uint	lowestFrequency	= uint.MaxValue;

				for(int i = 0;i < frequencies.Length;i++)
				{
					if(i != skipIndex && frequencies[i] > 0 && frequencies[i] < lowestFrequency)
					{
						lowestIndex		= i;
						lowestFrequency	= frequencies[i];
					}
				}
				return lowestIndex;
			}

			/// <summary>
			/// Reverses the low length bits. Example: 0b110 with length 3 becomes 0b011. Because of
			/// the do-while, a length of zero still handles one bit.
			/// </summary>
			public static uint BitReverse(uint code, int length)
			{
				uint reversed = 0;

				do
				{
					reversed |= code & 1;
					reversed <<= 1;
					code >>= 1;
				}
				while(--length > 0);

				return reversed >> 1;
			}

			/// <summary>
			/// Real emission: the bit count and entry count are computed but dropped.
			/// </summary>
			public bool EmitCodeLengths(HuffmanTree codeLengthTree, DeflateOutput output, ref int codeIndex)
			{
				int requiredBits;
				int numberOfEntries = 0;

				return EmitCodeLengths(codeLengthTree, output, ref codeIndex, out requiredBits, ref numberOfEntries);
			}

			/// <summary>
			/// Dry run with no output: every run is counted and nothing is written or cut short.
			/// </summary>
			public int GetTreeDefinitionSize(HuffmanTree codeLengthTree, out int numberOfEntries)
			{
				numberOfEntries = 0;

				int requiredBits;
				int codeIndex = 0;

				EmitCodeLengths(codeLengthTree, null, ref codeIndex, out requiredBits, ref numberOfEntries);
				return requiredBits;
			}

			// with no output only the required bits and entries are counted
			private bool EmitCodeLengths(HuffmanTree codeLengthTree, DeflateOutput output, ref int codeIndex, out int requiredBits, ref int numberOfEntries)
			{
				requiredBits = 0;

				// The budget is read once and compared with the running total. With no output it
				// is -1, so neither the write branch nor the stop branch can fire.
				int		availableBits	= output != null ? output.GetAvailableBits() : -1;
				bool	complete		= true;
				int		repeatCount		= 0;

				while(codeIndex < m_codeCount)
				{
					uint codeLength = m_codeLengths[codeIndex];

					repeatCount	= 1;
					complete	= false;

					// A run grows while lengths repeat, up to 138 for zeros and 7 for other
					// lengths; it then ends with codeIndex just past it.
					while(++codeIndex < m_codeCount && codeLength == m_codeLengths[codeIndex])
					{
						if(repeatCount >= (codeLength == 0 ? 138 : 7))
						{
							break;
						}
						repeatCount++;
					}

					// Runs shorter than 4 repeat the plain length code, because a repeat code
					// would cost more.
					if(repeatCount < 4)
					{
						// plain code lengths
						requiredBits += (int)codeLengthTree.CodeLengths[codeLength] * repeatCount;
						numberOfEntries++;

						if(availableBits > requiredBits)
						{
							for(int i = 0;i < repeatCount;i++)
							{
								output.WriteBits(codeLengthTree.Codes[codeLength], (int)codeLengthTree.CodeLengths[codeLength]);
							}
						}
						else if(availableBits >= 0)
						{
							break;
						}
					}
					else if(codeLength == 0)
					{
						// repeated zero lengths
						numberOfEntries++;

						// Zero runs of 3 to 10 use code 17 with 3 bits of count-3, and longer ones
						// use code 18 with 7 bits of count-11. Example: 20 zeros give code 18 with
						// 9.
						if(repeatCount < 11)
						{
							requiredBits += (int)codeLengthTree.CodeLengths[RepeatCodeLength3_10Times] + 3;
						}
						else
						{
							requiredBits += (int)codeLengthTree.CodeLengths[RepeatCodeLength11_138Times] + 7;
						}

						if(availableBits > requiredBits)
						{
							if(repeatCount < 11)
							{
								output.WriteBits(codeLengthTree.Codes[RepeatCodeLength3_10Times], (int)codeLengthTree.CodeLengths[RepeatCodeLength3_10Times]);
								output.WriteBits((uint)(repeatCount - 3), 3);
							}
							else
							{
								output.WriteBits(codeLengthTree.Codes[RepeatCodeLength11_138Times], (int)codeLengthTree.CodeLengths[RepeatCodeLength11_138Times]);
								output.WriteBits((uint)(repeatCount - 11), 7);
							}
						}
						else if(availableBits >= 0)
						{
							break;
						}
					}
					else
					{
						// one code length followed by a repeat of the previous length
						numberOfEntries += 2;
						// Code 16 repeats the previous length 3 to 6 times. Example: six 8s become
						// an 8, then 16 with 2 in its two bits, for 5 repeats.
						requiredBits += (int)(codeLengthTree.CodeLengths[codeLength] + codeLengthTree.CodeLengths[RepeatCodeLength3_6Times]) + 2;

						if(availableBits > requiredBits)
						{
							output.WriteBits(codeLengthTree.Codes[codeLength], (int)codeLengthTree.CodeLengths[codeLength]);
							output.WriteBits(codeLengthTree.Codes[RepeatCodeLength3_6Times], (int)codeLengthTree.CodeLengths[RepeatCodeLength3_6Times]);
							output.WriteBits((uint)(repeatCount - 4), 2);
						}
						else if(availableBits >= 0)
						{
							break;
						}
					}

					complete = true;
				}

				if(!complete)
				{
					// not enough room, resume with this run next time
					codeIndex -= repeatCount;
				}
				// On a stop, codeIndex moves back by the run length, to the run's start. Example:
				// a run of 5 starting at 40 ends with codeIndex 45 and returns to 40.
				return complete;
			}

			/// <summary>
			/// Bit cost of the counted symbols under the given lengths; only the first m_codeCount
			/// entries are used, so longer fixed tables fit.
			/// </summary>
			public int GetEncodedLength(uint[] codeLengths)
			{
				int length = 0;

				for(int i = 0;i < m_codeCount;i++)
				{
					length += (int)(m_frequencies[i] * codeLengths[i]);
				}
				return length;
			}

			public int GetEncodedLength()
			{
				return GetEncodedLength(m_codeLengths);
			}

			/// <summary>
			/// Derives the per-length counts from the lengths and then the canonical codes.
			/// </summary>
			public static uint[] CalculateHuffmanCodes(uint[] codeLengths, int maxBitLength)
			{
				return CalculateHuffmanCodes(codeLengths, CalculateCodeLengthFrequency(codeLengths, maxBitLength, codeLengths.Length), maxBitLength);
			}

			public static uint[] CalculateHuffmanCodes(uint[] codeLengths, int[] codeLengthFrequency, int maxBitLength)
			{
				uint[] nextCodes = CalculateNextCodes(codeLengthFrequency, maxBitLength);

				return CalculateHuffmanCodes(codeLengths, nextCodes);
			}

			/// <summary>
			/// Computes the first canonical code of each length from the counts of shorter lengths.
			/// </summary>
			private static uint[] CalculateNextCodes(int[] codeLengthFrequency, int maxBitLength)
			{
				uint[]	nextCodes	= new uint[maxBitLength + 1];
				uint	code		= 0;

				// Unused symbols have length 0 and must not shift the codes. The caller's array is
				// changed in place.
				codeLengthFrequency[0] = 0;

				for(int bits = 1;bits <= maxBitLength;bits++)
				{
					// Example: fixed literals have 24 codes of 7 bits and 152 of 8. This gives 0
					// for 7 bits, (0 + 24) << 1 = 48 for 8 bits and (48 + 152) << 1 = 400 for 9
					// bits.
					code = (uint)((code + codeLengthFrequency[bits - 1]) << 1);
					nextCodes[bits] = code;
				}
				return nextCodes;
			}

			/// <summary>
			/// Builds the fixed tables once under a lock, with the flag re-checked inside it. The
			/// flag is set only after every array is filled.
			/// </summary>
			public static void EnsureStaticCodes()
			{
				if(!sm_staticCodesConstructed)
				{
					lock(sm_syncRoot)
					{
						if(!sm_staticCodesConstructed)
						{
							// Fixed literal/length lengths: 8 bits for 0-143, 9 for 144-255, 7 for
							// 256-279 and 8 for 280-287.
							FixedLiteralLengthCodeLengths = new uint[StaticLiteralLengthCodeCount];

							for(int i = 0;i < StaticLiteralLengthCodeCount;i++)
							{
								if(i < 144)
									FixedLiteralLengthCodeLengths[i] = 8;
								else if(i < 256)
									FixedLiteralLengthCodeLengths[i] = 9;
								else if(i < 280)
									FixedLiteralLengthCodeLengths[i] = 7;
								else
									FixedLiteralLengthCodeLengths[i] = 8;
							}

							FixedLiteralLengthCodes = CalculateHuffmanCodes(FixedLiteralLengthCodeLengths, LiteralLengthMaxBitLength);

							FixedDistanceCodeLengths = new uint[StaticDistanceCodeCount];

							for(int i = 0;i < StaticDistanceCodeCount;i++)
							{
								FixedDistanceCodeLengths[i] = 5;
							}

							// All 32 fixed distance codes are 5 bits, so their canonical codes are
							// simply 0 to 31.
							FixedDistanceCodes = CalculateHuffmanCodes(FixedDistanceCodeLengths, 7);

							sm_staticCodesConstructed = true;
						}
					}
				}
			}

			/// <summary>
			/// Stores the given array references rather than copies, so the tree then shares the
			/// static fixed arrays with every other instance.
			/// </summary>
			public void SetFixedCodes(uint[] codeLengths, uint[] codes)
			{
				m_codeLengths	= codeLengths;
				m_codes			= codes;
			}
		}

	}
}
