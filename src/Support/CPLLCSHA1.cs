/*
 * SHA-1 digest, handed on to System.Security.Cryptography (the WebSocket server hashes the
 * client's key with it).
 */
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class CPLLCSHA1
    {
        public static byte[] compute(byte[] data)
        {
            return SHA1.HashData(data);
        }
    }
}
