/*
 * Finds LZ77 matches in a sliding byte window using hash chains and lazy matching. PostInput
 * appends input at the end cursor. NextToken turns the data at the main cursor into a literal, a
 * match, or a literal followed by a match, and moves the cursor past what it covers; Consume moves
 * the cursor without searching. Each searched position is entered in a hash table keyed by its
 * next three bytes, and the chain array links it to the previous position with the same key. The
 * tables indexed by compression level decide when the search deepens, when lazy matching is
 * skipped, how many chain entries are visited and when a search stops early.
 */
using System;

namespace jallaTia.Compression.Core
{
    internal partial class DeflateWindow
    {
        public const int MemLevel = 9;
        public const int WindowSize =  (1 << 15);
        public const int MinMatch = 3;
        public const int MaxMatch = 258;
        public const int WindowBufferSize = 65536;
        public const int HashBits = 15;
        public const int HashSize = 0x8000; 
        public const uint HashMask = HashSize-1;
        public const int HashShift = 7;
        public const uint ChainSize = 33026;
        public const uint ChainMask = 0x7fff;
        /// <summary>
        /// The four tables are indexed by compression level 0 to 9 in SetCompressionLevel.
        /// GoodLength is the first-match length at which NextToken doubles the search depth for its
        /// lazy second look.
        /// </summary>
        public static readonly int[] GoodLength = {
            /* 0 */ 0, 4, 4, 4, 4, 8,  8,  8,  32,  32
        };

        /// <summary>
        /// A first match no longer than this triggers a lazy look at the next position; a longer
        /// match is taken at once.
        /// </summary>
        public static readonly int[] LazyLength = {
            /* 0 */ 0, 4, 5, 6, 4, 16, 16, 32, 128, 258
        };

        /// <summary>
        /// ScanMatch stops walking the chain once it finds a match longer than this.
        /// </summary>
        public static readonly int[] NiceLength = {
            /* 0 */ 0, 8, 16, 32, 16, 32, 128, 128, 258, 258
        };

        /// <summary>
        /// The most chain candidates ScanMatch visits in one search.
        /// </summary>
        public static readonly int[] SearchDepth = {
            /* 0 */ 0, 4, 8, 32, 16, 32, 128, 256, 1024, 4096
        };

        private byte[] m_window;
        // This is the main data cursor
        private int m_position;
        // This is the valid data cursor.
        private int m_validDataStart;
        private int m_end;
        
        // These two members are used as the main search data structures.
        private int[] m_chain;
        private int[] m_hashTable;

        private int m_goodLength;
        private int m_lazyLength;
        private int m_niceLength;
        private int m_searchDepth;
        private CompressionLevel m_compressionLevel;
        
        public DeflateWindow(CompressionLevel compressionLevel)
        {
            // The array carries MaxMatch + 2 bytes beyond WindowBufferSize, which gives room for
            // comparisons and hash reads a little past the data end.
            m_window = new byte [WindowBufferSize + MaxMatch + 2];
            m_compressionLevel = compressionLevel;
            // With None, the hash table and chain stay null and no level tables are read. The
            // searches in NextToken need them, so NextToken is for the other levels.
            if (compressionLevel != CompressionLevel.None) 
            {
                m_chain = new int[ChainSize];
                m_hashTable = new int[HashSize];
                SetCompressionLevel(compressionLevel);
            }
            // The first positions stored in the hash table are therefore at least WindowSize,
            // unlike the 0 that NextToken reads as an empty bucket.
            m_position = WindowSize;
            m_validDataStart = m_end = m_position;
        }

        public int AvailableData
        {
            get {return (m_end - m_position);} 
        }

        public int FreeSpace
        {
            get { return (WindowBufferSize - m_end);}
        }

        /// <summary>
        /// The bytes before the cursor that are still in the window.
        /// </summary>
        public int ConsequtiveData
        {
            get { return (m_position - m_validDataStart);}
        }

        public byte[] Window
        {
            get {return m_window;}
            set {m_window = value;}
        }

        public int Position
        {
            get {return m_position;}
            set {m_position = value;}
        }

        private void SetCompressionLevel (CompressionLevel level)
        {
            // Default maps to Normal. Any other value outside 0 to 9 throws before the tables are
            // indexed.
            if (level == CompressionLevel.Default) 
            {
                level = CompressionLevel.Normal;
            }
            else if ((int)level < 0 || (int)level > 9) 
            {
                throw new ArgumentOutOfRangeException("level");
            }
            int clevel = (int)level;
            m_goodLength = GoodLength[clevel];
            m_lazyLength = LazyLength[clevel];
            m_niceLength = NiceLength[clevel];
            m_searchDepth = SearchDepth[clevel];
        }

        public void PostInput(byte[] input, int startIndex, int count)
        {
            // SlideWindow(count) is called first when the bytes would not fit below
            // WindowBufferSize.
            if (this.FreeSpace < count)
            {
                this.SlideWindow(count);
            }
            Array.Copy(input, startIndex, m_window, m_end, count);
            m_end += count;
        }

        // This function is used to generate the hash to be used in the string search.
        private static uint CalculateHash(uint hash, byte value)
        {
            // Each call shifts the older bytes up by 7, so after three bytes the masked hash
            // depends only on those three. Example: bytes 1, 2, 3 give (1 << 14) ^ (2 << 7) ^ 3 =
            // 16643. A fourth byte pushes the first one to bit 21, beyond HashMask.
            return ((hash << HashShift) ^ (value));
        }

        private int InsertString(ref uint hash)
        {	
            // The hash passed in already covers the bytes at m_position and m_position + 1, and
            // adding m_position + 2 keys the entry on three bytes. The old bucket head becomes
            // this position's chain link and is returned as the nearest earlier candidate, or 0 if
            // the bucket was empty.
            hash = CalculateHash(hash, m_window[m_position + 2]);
            int matchHead = m_hashTable[hash & HashMask];
            m_hashTable[hash & HashMask] = m_position;
            m_chain[m_position & ChainMask] = matchHead;
            return matchHead;
        }

        private void InsertStrings(ref uint hash, int matchLen) 
        {
            // When the match runs to the data end, the cursor jumps ahead without entering those
            // positions in the hash.
            if (m_end - m_position <= matchLen)
            {
                m_position+= (matchLen-1);
            }
            else 
            {
                // Enters matchLen - 1 positions and moves the cursor by the same amount, because
                // the caller has already moved past the first position.
                while (--matchLen > 0) 
                {
                    InsertString(ref hash);
                    m_position++;
                }
            }
        }
        
        private void SlideWindow()
        {
            this.SlideWindow(WindowSize);
        }

        private int ScanMatch(int scanStart, out int matchPos, int searchDepth, int niceLength)
        {
            int matchLen = 0;
            int matchStart = 0;
            // Candidates at or below this limit lie WindowSize or more back, so the walk stops
            // there. Every returned distance is therefore below 32768.
            int matchLimit = m_position - WindowSize;
            byte endByte = m_window[m_position];
            while (scanStart > matchLimit)
            {
                // A candidate can beat the current best only if it also matches the byte just past
                // the best length, so that byte is compared first. With no match yet, it is the
                // first byte.
                if (m_window[scanStart + matchLen] == endByte)
                {
                    int len = 0;
                    // Stops at MaxMatch or at m_end, so a length never runs past the posted data.
                    for (; len < MaxMatch && m_position + len < m_end; len++)
                    {
                        if (m_window[m_position + len] != m_window[scanStart + len])
                        {
                            break;
                        }
                    }
                    if (len > matchLen)
                    {
                        matchLen = len;
                        matchStart = scanStart;
                        if (len > niceLength) 
                        {
                            break;
                        }
                        endByte = m_window[m_position+len];
                    }
                }
                // searchDepth counts candidates, so a depth of 4 visits at most four chain
                // entries.
                if (--searchDepth == 0) 
                {
                    break;
                }
                scanStart = m_chain[scanStart & ChainMask];
            }
            // The result is a distance back from the cursor. When nothing matched, matchStart
            // stays 0 and the returned length is 0.
            matchPos = m_position - matchStart;
            if (matchLen == MinMatch && matchPos >= WindowBufferSize)
            {
                return 0;
            }
            return matchLen;
        }

        internal void NextToken(DeflateToken nextToken) 
        {
            nextToken.HasSymbol = false;
            nextToken.Length = 0;
            // Primes the hash with the first two bytes; InsertString adds the third.
            uint hash = CalculateHash(0, m_window[m_position]);
            hash = CalculateHash(hash, m_window[m_position + 1]);
            int matchPos=0;
            int matchLen =0;
            // With three or fewer bytes left, no search is done and a literal is emitted.
            if (m_end-m_position > MinMatch)
            {
                int matchHead = this.InsertString(ref hash);
                if (matchHead != 0)
                {
                    matchLen = this.ScanMatch(matchHead, out matchPos, m_searchDepth, m_niceLength);
                    if (m_position + matchLen > m_end)
                    {
                        matchLen = m_end - m_position;
                    }
                }
                else
                {
                    matchLen = 0;
                }
            }

            if (matchLen < MinMatch)
            {
                nextToken.HasSymbol = true;
                // Length -1 together with HasSymbol marks a literal-only token.
                nextToken.Length = -1;
                nextToken.Symbol = m_window[m_position++];
            }
            else
            {
                // The cursor now sits one past the match start, where the lazy look tests for a
                // longer match.
                m_position++;
                if (matchLen <= m_lazyLength)
                {
                    int nextMatchLen;
                    int nextMatchPos=0;
                    int nextMatchHead = this.InsertString(ref hash);
                    if (nextMatchHead != 0)
                    {
                        // The depth doubles when the first match is at least GoodLength long.
                        nextMatchLen = this.ScanMatch(nextMatchHead, out nextMatchPos, matchLen < m_goodLength ? m_searchDepth : m_searchDepth << 1, m_niceLength);
                        if (m_position + nextMatchLen > m_end)
                        {
                            nextMatchLen = m_end - m_position;
                        }
                    }
                    else 
                    {
                        nextMatchLen = 0;
                    }

                    // A strictly longer match one byte later wins: the skipped byte becomes the
                    // token's literal. Example: 4 bytes matching at p against 6 at p + 1 gives
                    // literal p and then a 6-byte match, leaving the cursor at p + 7.
                    if (nextMatchLen > matchLen)
                    {
                        nextToken.HasSymbol = true;
                        nextToken.Symbol = m_window[m_position - 1];
                        nextToken.Position = nextMatchPos;
                        nextToken.Length = nextMatchLen;
                        m_position++;
                        matchLen = nextMatchLen;
                        this.InsertStrings(ref hash, matchLen);
                    }
                    else
                    {
                        nextToken.HasSymbol = false;
                        nextToken.Position = matchPos;
                        nextToken.Length = matchLen;
                        // The cursor is already at p + 2, so passing matchLen - 1 makes
                        // InsertStrings stop at p + matchLen. Example: a 4-byte match at 100
                        // enters 102 and 103 and stops at 104.
                        matchLen-=1;
                        m_position++;
                        this.InsertStrings(ref hash, matchLen);
                    }
                }
                else
                {
                    nextToken.HasSymbol = false;
                    nextToken.Symbol = 0;
                    nextToken.Position = matchPos;
                    nextToken.Length = matchLen;
                    // Only the start position has been entered so far; InsertStrings enters the
                    // rest and stops at the match end.
                    this.InsertStrings(ref hash, matchLen);
                }
            }

            // Both NextToken and Consume call SlideWindow once the cursor reaches
            // WindowBufferSize.
            if (m_position == WindowBufferSize) 
            {
                this.SlideWindow();
            }
        }

        /// <summary>
        /// Advances without hashing, so the skipped positions never become match candidates.
        /// </summary>
        public void Consume(int length)
        {
            m_position += length;
            if (m_position >= WindowBufferSize)
            {
                this.SlideWindow();
            }
        }

    }
}
