using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;

namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// Helper class for computing persisten hashes. 
    /// A persisetent hash result must be same across different environements and returned values should never be changed.
    /// </summary>
    public class PersistentHash
    {
        /// <summary>
        /// Keeps only the first 16 of the 32 SHA-256 bytes and returns them as uppercase hex pairs
        /// joined by dashes, 47 characters in all, such as "0A-1B-…". A null array throws.
        /// </summary>
        public static string ComputePersistentHashStringForBytes(byte[] bytesToHash)
        {
            using (HashAlgorithm hashAlgorithm = new SHA256CryptoServiceProvider())
            {
                byte[] hashBytes = hashAlgorithm.ComputeHash(bytesToHash);
                byte[] neededHashBytes = new byte[16];
                // Changing the 16-byte length or the offset changes every stored hash.
                Buffer.BlockCopy(hashBytes, 0, neededHashBytes, 0, 16);
                return BitConverter.ToString(neededHashBytes);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end, leaving the position at the end.
        /// The stream is not disposed here.
        /// </summary>
        public static string ComputePersistentHashStringForStream(Stream streamToHash)
        {
            using (HashAlgorithm hashAlgorithm = new SHA256CryptoServiceProvider())
            {
                byte[] hashBytes = hashAlgorithm.ComputeHash(streamToHash);
                byte[] neededHashBytes = new byte[16];
                Buffer.BlockCopy(hashBytes, 0, neededHashBytes, 0, 16);
                return BitConverter.ToString(neededHashBytes);
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 and shapes the 16 bytes as an uppercase GUID string of 36
        /// characters. This differs from the bytes method even for identical UTF-8 input, because
        /// the format differs and the Guid constructor reads the first 4, 2 and 2 bytes
        /// little-endian.
        /// </summary>
        public static string ComputePersistentHashStringForString(String stringToHash)
        {
            using (HashAlgorithm hashAlgorithm = new SHA256CryptoServiceProvider())
            {
                byte[] hashBytes = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(stringToHash));
                byte[] neededHashBytes = new byte[16];
                Buffer.BlockCopy(hashBytes, 0, neededHashBytes, 0, 16);
                //As the BitConverter convert method is likely to change in the future libraries, we use guid.ToString() as our basis for a Persistent Hash string.
                Guid persistentGuid = new Guid(neededHashBytes);
                // Invariant culture and upper-casing keep the text identical across machines and
                // locales.
                return persistentGuid.ToString("D", CultureInfo.InvariantCulture).ToUpperInvariant();
            }
        }
    }
}
