/*
 * Carries one compressor step: a literal byte, a back-reference, or both.
 */
namespace jallaTia.Compression.Core
{

    internal class DeflateToken
    {
        public bool HasSymbol;
        public byte Symbol;
        public int Length;
        public int Position;

        public DeflateToken()
        {
        }
    }
}
