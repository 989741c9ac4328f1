/*
 * Holds an encryption type and password as two internal fields.
 */
namespace jallaTia.Compression.Core
{
    internal class EncryptionConfiguration
    {
        internal EncryptionType m_encryptionType;
        internal string m_password;
    }
}
