/*
 * AES-GCM with a 16-byte tag, handed on to System.Security.Cryptography.AesGcm: encrypt gives the
 * ciphertext followed by its tag, decrypt takes them the same way and gives null when they do not
 * authenticate.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECAesGcm
    {
        const int cTag = 16;

        public static byte[] encrypt(byte[] key, byte[] nonce, byte[] plain, byte[] aad)
        {
            byte[] result = new byte[plain.Length + cTag];
            using (AesGcm aes = new AesGcm(key, cTag))
                aes.Encrypt(nonce, plain, result.AsSpan(0, plain.Length), result.AsSpan(plain.Length), aad);
            return result;
        }

        public static byte[] decrypt(byte[] key, byte[] nonce, byte[] data, byte[] aad)
        {
            int n = data.Length - cTag;
            byte[] plain = new byte[n];
            try
            {
                using (AesGcm aes = new AesGcm(key, cTag))
                    aes.Decrypt(nonce, data.AsSpan(0, n), data.AsSpan(n), plain, aad);
                return plain;
            }
            catch (AuthenticationTagMismatchException)
            {
                return null;
            }
        }
    }
}
