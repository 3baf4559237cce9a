/*
 * Converts text to and from code page 1251 by passing every count and conversion to the encoding
 * the code-pages provider gives; Encoding's other members, such as GetString, come from the base
 * class, which works through these overrides.
 */
using System.Text;

namespace braravex.w7p.mtsbalance
{
    /// <summary>
    /// Code page 1251 (the Beeline pages), handing every call on to the code-pages provider.
    /// </summary>
    public class Windows1251Encoding : Encoding
    {
        /// <summary>
        /// Fetched once, when the class is first used, and shared by every instance; the provider
        /// supplies the code pages the runtime does not build in.
        /// </summary>
        private static readonly Encoding cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251);

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return cp1251.GetByteCount(chars, index, count);
        }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            return cp1251.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
        }

        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return cp1251.GetCharCount(bytes, index, count);
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            return cp1251.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
        }

        /// <summary>
        /// Buffer bounds come from the provider's encoding, so callers size arrays exactly as for
        /// code page 1251 itself.
        /// </summary>
        public override int GetMaxByteCount(int charCount)
        {
            return cp1251.GetMaxByteCount(charCount);
        }

        public override int GetMaxCharCount(int byteCount)
        {
            return cp1251.GetMaxCharCount(byteCount);
        }
    }
}
