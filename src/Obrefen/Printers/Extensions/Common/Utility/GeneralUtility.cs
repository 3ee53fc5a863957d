using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.Linq;
using System.IO;
using Windows.ApplicationModel.Resources;
using System.Runtime.InteropServices;
using System.Threading;


namespace Obrefen.Printers.Extensions.Common.Utility
{
    public class GeneralUtility
    {
        public List<string> _list;

        /// <summary>
        /// Left null until assigned by other code.
        /// </summary>
        public static ConcurrentDictionary<string, List<string>> _localDevicesDictionary;

        public static ResourceLoader _resourceLoader;
        public static readonly string DEVELOPER_FOLDER_NAME = "Images for Developers";
        public static readonly string DEVELOPER_PDFS_FOLDER_NAME = "PDFs for Developers";
        public static bool _isDeviceDiscoveryCompleted = false;

        /// <summary>
        /// This token source cancels itself about two seconds after the class is first used, and it
        /// is shared by every user of cancelToken.
        /// </summary>
        public static CancellationTokenSource _cts = new CancellationTokenSource(2000);
        public static CancellationToken cancelToken = _cts.Token;

        /// <summary>
        /// The second collection frees objects whose finalizers ran during
        /// WaitForPendingFinalizers.
        /// </summary>
        public static readonly Action allCollect = () => {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        };


        #region Serialization Helpers

        /// <summary>
        /// A StringWriter that reports UTF-8 as its encoding, so saved XML declares UTF-8.
        /// See https://stackoverflow.com/questions/3073358/xmlserializer-w-utf8-encoding-has-dependency-on-default-constructor-should-be
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// Without this override the declaration written by XDocument.Save would report UTF-16,
            /// the encoding of StringWriter.
            /// </summary>
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }

        // For converting XML from .NET's XDocument to a string
        // Documentation:     https://docs.microsoft.com/en-us/dotnet/api/system.xml.linq.xdocument
        public static string ConvertXDocumentToXmlString(XDocument xDocumentToBeConverted, SaveOptions saveOptions = SaveOptions.DisableFormatting)
        {
            StringWriter stringWriter = new Utf8StringWriter();
            xDocumentToBeConverted.Save(stringWriter, saveOptions );
            string xmlString = stringWriter.ToString();

            return  xmlString;
        }

        // For converting XML from .NET's XDocument to an XmlDocument
        // Documentation:     https://docs.microsoft.com/en-us/dotnet/api/system.xml.linq.xdocument
        /// <summary>
        /// Converts an XDocument into an XmlDocument.
        /// </summary>
        /// <param name="xDocumentToBeConverted"></param>
        /// <returns></returns>
        public static XmlDocument ConvertXDocumentToWindowsDataXmlDocument(XDocument xDocumentToBeConverted)
        {

            string xmlString;
            using (StringWriter stringWriter = new Utf8StringWriter())
            {
                // Saved with formatting; whitespace outside elements is discarded by LoadXml
                // because PreserveWhitespace stays false.
                xDocumentToBeConverted.Save(stringWriter, SaveOptions.None );
                // stringWriter.ToString() now holds your XML, plain as day...
                xmlString = stringWriter.ToString();
                XmlDocument xmlDocument = new XmlDocument();

                xmlDocument.LoadXml(xmlString);
                return xmlDocument;
            }

        }

        /// <summary>
        /// Mutex guarding the local settings file against multiple processes writing to it.
        /// </summary>
        private static Mutex localSettingsMutex = new Mutex(false, "LocalSettingsMutex_41256E8C03F5");
        #endregion Serialization Helpers


        #region Integer math on ints with overflow, rounding, explicit rounding consistent in Store Apps and VC++ (battle scars)
        /// <summary>
        /// We cannot count on the compiler to do the right thing with < int * int > and return
        /// an integer that has no int overflow -> negative results
        /// </summary>
        /// <param name="number"></param>
        /// <param name="numerator"></param>
        /// <param name="denominator"></param>
        /// <returns></returns>
        public static int MulDiv(int number, int numerator, int denominator)
        {
            // The product is formed in 64 bits before dividing, e.g. MulDiv(100000, 300000, 1000)
            // gives 30000000 where int math would overflow; a zero denominator throws, and a
            // result beyond int range is truncated by the cast.
            return ((int)((long)(number) * (long)(numerator) / (long)(denominator)));
        }

        /// <summary>
        /// We should not need this, but GeneralUtility.MulDiv was wired on int * int and the compiler would not allow < double, int, int > to even compile int MulDiv.
        /// Must have overload that handles double.
        /// </summary>
        /// <param name="number"></param>
        /// <param name="numerator"></param>
        /// <param name="denominator"></param>
        /// <returns></returns>
        public static double MulDiv(double number, double numerator, double denominator)
        {
            // Floating point division: a zero denominator gives infinity or NaN rather than an
            // exception.
            return (number * numerator / denominator);
        }
        #endregion Integer math on ints with overflow, rounding, explicit rounding consistent in Store Apps and VC++ (battle scars)

        #region cryptography
        // Not Async;    Used internally and by methods in the Async Section of this module
        //         Compare with:  https://docs.microsoft.com/en-us/dotnet/framework/winforms/how-to-hash-data-with-the-sha256cryptoserviceprovider-class
        public static byte[] Get32ByteHashOfLowerCaseUtf8FromUnicodeString(string sToHash)
        {
            using (HashAlgorithm hashAlgorithm = new SHA256CryptoServiceProvider())   // SHA    as above.;   Maps to CRYPT_HASH_ALG_SHA_256
            {
                // The input is lowercased before hashing, so "Printer" and "PRINTER" give the same
                // hash; a null input throws.
                var hashedBytes = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(sToHash.ToLowerInvariant()));

                // Return the hash
                return hashedBytes;
            }
        }

        // Not Async;    Used internally and by methods in the Async Section of this module
        public static byte[] Get16ByteHashOfLowerCaseUtf8FromUnicodeString(string sToHash)
        {
            byte[] sha_256_hash = Get32ByteHashOfLowerCaseUtf8FromUnicodeString(sToHash);
            byte[] sha_16_hash = new byte[16];
            // Keeps the first 16 of the 32 SHA-256 bytes, exactly the size of a Guid.
            Buffer.BlockCopy(sha_256_hash, 0, sha_16_hash, 0, 16);

            return sha_16_hash;
        }

        // Not Async;    Used internally and by methods in the Async Section of this module
        public static string Base64EncodeBytes(byte[] bytes)
        {
            string base64EncodedString = Convert.ToBase64String(bytes);
            return base64EncodedString;
        }

        /// <summary>
        /// Throws FormatException when the input is not valid Base64; despite the name, it returns
        /// the raw bytes.
        /// </summary>
        public static byte[] Base64DecodeUnicodeString(string s)
        {
            byte[] decoded = System.Convert.FromBase64String(s);
            return decoded;
        }

        // Base64 encodes the UTF-16 bytes of a string
        public static string Base64EncodeUnicodeString(string s)
        {
            byte[] encoded_Bytes = Encoding.Unicode.GetBytes(s);
            string encodedString = Convert.ToBase64String(encoded_Bytes);
            return encodedString;
        }

        // Not Async;    Used internally and by methods in the Async Section of this module
        public static string GetCaseInsensitiveHashGuid(string sToHash)
        {
            if (sToHash == null)
            {
                return string.Empty;
            }
            // First get the 16-byte case-insensitive hash
            byte[] trimmedHash = Get16ByteHashOfLowerCaseUtf8FromUnicodeString(sToHash);

            // Format as string guid
            string hyphenatedGuid = BitConverter.ToString(trimmedHash).Replace("-", "");
            return Guid.Parse(hyphenatedGuid).ToString();
        }

        // Not Async;    Used internally and by methods in the Async Section of this module
        /// <summary>
        /// GET Case-insensitive base 64 encoded hash
        /// </summary>
        /// <param name="sToHash"></param>
        /// <returns></returns>
        public static string GetCaseInsensitiveBase64EncodedHash(string sToHash)
        {
            if (sToHash == null)
            {
                return string.Empty;
            }
            // Get the 16-byte case-insensitive hash
            byte[] trimmedHash = Get16ByteHashOfLowerCaseUtf8FromUnicodeString(sToHash);

            // Format as Base64, removing padding characters (unnecessary for our usage, just add complexity)
            string base64EncodedHash = Base64EncodeBytes(trimmedHash);
            // 16 bytes encode to 24 characters with two padding '=' signs, so the result is always
            // 22 characters long.
            base64EncodedHash = base64EncodedHash.Replace("=", "");

            return base64EncodedHash;
        }
        #endregion cryptography

        #region Convert exception text to digestible string for some crappy MessageDialogs
        public static string TrimExceptionMessage(string message)
        {
            // Blank lines become a single separator because the double CRLF is replaced before the
            // single one.
            message = message.Trim();
            message = message.Replace("\r\n\r\n", ", ");
            message = message.Replace("\r\n", ", ");
            return message;
        }

        #endregion Convert exception text to digestible string for some crappy MessageDialogs

    }
}
