using System;

namespace jallaTia.Compression.Core
{
	internal partial class Deflate
	{
		/// <summary>
		/// Buffers a token for Compress and Store: a literal with distance int.MaxValue, a match
		/// as length - 3 and distance - 1. The trees' frequencies and the extra bits are counted.
		/// </summary>
		private void PostToken(DeflateToken token)
		{
			if (token.HasSymbol)
			{
				m_literalLengthBuffer[m_tokenCount] = token.Symbol;
				m_distanceBuffer[m_tokenCount] = int.MaxValue;
				m_literalLengthTree.Frequencies[token.Symbol]++;
				m_tokenCount++;
				m_totalInput++;
			}
			if (token.Length >= DeflateWindow.MinMatch)
			{
				int length = token.Length - 3;
				int distance = token.Position - 1;
				int lengthCode = CalculateLengthCode(length);
				int distanceCode = CalculateDistanceCode(distance);
				m_literalLengthBuffer[m_tokenCount] = length;
				m_distanceBuffer[m_tokenCount] = distance;
				m_literalLengthTree.Frequencies[lengthCode]++;
				m_distanceTree.Frequencies[distanceCode]++;
				if (lengthCode < 285 && lengthCode > 264)
				{
					m_requiredExtraBits += (lengthCode - 261) / 4;
				}
				if (distanceCode > 3)
				{
					m_requiredExtraBits += distanceCode / 2 - 1;
				}
				m_tokenCount++;
				m_totalInput += token.Length;
			}
		}

		public partial class HuffmanTree
		{
			/// <summary>
			/// Builds code lengths of at most the tree's maximum from the frequencies, then the
			/// canonical codes. False when fewer than two symbols are used, so no tree can be built.
			/// </summary>
			public bool BuildCodes()
			{
				int count = m_frequencies.Length;
				m_codeCount = count;
				uint[] frequencies = (uint[])m_frequencies.Clone();
				uint[] lengths;
				for (;;)
				{
					lengths = BuildLengths(frequencies);
					if (lengths == null)
					{
						return false;
					}
					uint longest = 0;
					for (int i = 0; i < count; i++)
					{
						longest = lengths[i] > longest ? lengths[i] : longest;
					}
					if (longest <= m_maxBitLength)
					{
						break;
					}
					// Flattening the frequencies makes the tree shallower, until it fits.
					for (int i = 0; i < count; i++)
					{
						if (frequencies[i] > 0)
						{
							frequencies[i] = (frequencies[i] >> 1) | 1;
						}
					}
				}
				m_codeLengths = new uint[count];
				Array.Copy(lengths, m_codeLengths, count);
				m_codeLengthFrequency = CalculateCodeLengthFrequency(m_codeLengths, m_maxBitLength, count);
				m_codes = CalculateHuffmanCodes(m_codeLengths, m_codeLengthFrequency, m_maxBitLength);

				// A dynamic header sends the codes up to the last used one, and at least 257
				// literal/length codes.
				int sent = count;
				while (sent > 1 && m_codeLengths[sent - 1] == 0)
				{
					sent--;
				}
				m_codeCount = Math.Max(sent, count == LiteralLengthCodeCount ? 257 : 1);
				return true;
			}

			/// <summary>
			/// Joins the two rarest nodes until one tree is left; a leaf's length is its depth.
			/// </summary>
			private static uint[] BuildLengths(uint[] frequencies)
			{
				int count = frequencies.Length;
				uint[] nodes = new uint[count * 2];
				int[] firstNodes = new int[count * 2];
				int[] secondNodes = new int[count * 2];
				Array.Copy(frequencies, nodes, count);
				for (int i = 0; i < nodes.Length; i++)
				{
					firstNodes[i] = secondNodes[i] = -1;
				}
				int next = count;
				int first, second;
				while (GetLowestIndices(nodes, out first, out second))
				{
					nodes[next] = nodes[first] + nodes[second];
					firstNodes[next] = first;
					secondNodes[next] = second;
					nodes[first] = nodes[second] = 0;
					next++;
				}
				if (next == count)
				{
					return null;
				}
				uint[] lengths = new uint[count * 2];
				UpdateBitLength(lengths, firstNodes, secondNodes, next - 1, -1);
				return lengths;
			}

			/// <summary>
			/// Counts this tree's code lengths into the code-length tree, in the runs that
			/// EmitCodeLengths writes.
			/// </summary>
			public void ParticipateCodeLengthTree(HuffmanTree codeLengthTree)
			{
				uint[] frequencies = codeLengthTree.Frequencies;
				int index = 0;
				while (index < m_codeCount)
				{
					uint codeLength = m_codeLengths[index];
					int repeatCount = 1;
					while (++index < m_codeCount && codeLength == m_codeLengths[index])
					{
						if (repeatCount >= (codeLength == 0 ? 138 : 7))
						{
							break;
						}
						repeatCount++;
					}
					if (repeatCount < 4)
					{
						frequencies[codeLength] += (uint)repeatCount;
					}
					else if (codeLength == 0)
					{
						frequencies[repeatCount < 11 ? RepeatCodeLength3_10Times : RepeatCodeLength11_138Times]++;
					}
					else
					{
						frequencies[codeLength]++;
						frequencies[RepeatCodeLength3_6Times]++;
					}
				}
			}

			/// <summary>
			/// How many of the first count symbols have each code length.
			/// </summary>
			public static int[] CalculateCodeLengthFrequency(uint[] codeLengths, int maxBitLength, int count)
			{
				int[] frequency = new int[maxBitLength + 1];
				for (int i = 0; i < count; i++)
				{
					frequency[codeLengths[i]]++;
				}
				return frequency;
			}

			/// <summary>
			/// Canonical codes in symbol order, each taken from nextCodes by its length and
			/// bit-reversed for the LSB-first stream.
			/// </summary>
			public static uint[] CalculateHuffmanCodes(uint[] codeLengths, uint[] nextCodes)
			{
				uint[] codes = new uint[codeLengths.Length];
				for (int i = 0; i < codeLengths.Length; i++)
				{
					int length = (int)codeLengths[i];
					if (length > 0)
					{
						codes[i] = BitReverse(nextCodes[length]++, length);
					}
				}
				return codes;
			}
		}
	}

	internal partial class DeflateWindow
	{
		/// <summary>
		/// Moves the newest WindowSize bytes to the start of the window and rebases the cursors
		/// and the hash and chain entries; entries that fall out of the window become 0, no
		/// position.
		/// </summary>
		private void SlideWindow(int count)
		{
			int shift = m_end - WindowSize;
			if (shift <= 0)
			{
				return;
			}
			Array.Copy(m_window, shift, m_window, 0, WindowSize);
			m_position -= shift;
			m_end -= shift;
			m_validDataStart = Math.Max(0, m_validDataStart - shift);
			if (m_hashTable != null)
			{
				Rebase(m_hashTable, shift);
				Rebase(m_chain, shift);
			}
		}

		private static void Rebase(int[] positions, int shift)
		{
			for (int i = 0; i < positions.Length; i++)
			{
				positions[i] = positions[i] > shift ? positions[i] - shift : 0;
			}
		}
	}
}
