using System;
using System.Text;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// 
    /// This class libraries contains methods that are used in the encryption and decryption of data.
    /// </summary>
    public sealed class DataEncrypter
    {
        /// <summary>
        /// The key's length caps the length of any string passed to
        /// EncryptStringWithObrefenSimple1.
        /// </summary>
        private const string OBREFEN_SIMPLE_1_ENCRYPTION_STRING = "SIMPLE1_KEY_PLACEHOLDER_000000";

        //
        // This function encrypts a string using Obrefen Simple One encryption.
        //
        static public string EncryptStringWithObrefenSimple1(string unencryptedString)
        {
            string encryptedString = "";

            for (int index = 0; index < unencryptedString.Length; ++index)
            {
                // Each character is XORed with the key character at the same index, so input
                // longer than the key throws IndexOutOfRangeException; empty input gives empty
                // output.
                char encryptedChar = (char)(unencryptedString[index] ^ OBREFEN_SIMPLE_1_ENCRYPTION_STRING[index]);
                encryptedString += encryptedChar;
            }

            return encryptedString;
        }

        //
        // This function decrypts a string using Obrefen Simple One encryption.
        //
        static public string DecryptStringWithObrefenSimple1(string encryptedString)
        {
            // XOR is its own inverse, so applying it again restores the text.
            return (EncryptStringWithObrefenSimple1(encryptedString));
        }

        //
        // This function encodes a Unicode string into a Base-64-formatted string.
        //
        static public string Base64EncodeUnicodeString(string s)
        {
            // UTF-16 little-endian: "A" gives bytes 41 00, which encode as "QQA=".
            byte[] sBytes = Encoding.Unicode.GetBytes(s);

            string sBase64Encoded = Convert.ToBase64String(sBytes);

            return sBase64Encoded;
        }

        //
        // This function decodes a Base-64-formatted string into an ordinary Unicode string.
        //
        static public string Base64DecodeUnicodeString(string s)
        {
            byte[] sBytes = Convert.FromBase64String(s);

            // This must match the encoding used in Base64EncodeUnicodeString.
            string sBase64Decoded = Encoding.Unicode.GetString(sBytes);

            return sBase64Decoded;
        }
    }
}
