using System;
using System.Security.Principal;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    public class UniversalPrintDeviceUtility
    {
        /// <summary>
        /// Delegates to IpAddressUtility, so what counts as a cloud printer address is decided
        /// there.
        /// </summary>
        public static bool LooksLikeACloudPrinterUri(string uri)
        {
            return IpAddressUtility.LooksLikeACloudPrinterUri(uri);
        }

        /// <summary>
        /// Only the host part of the Uri is checked, so scheme, port and path never affect the
        /// result.
        /// </summary>
        public static bool LooksLikeACloudPrinterUri(Uri uri)
        {
            return LooksLikeACloudPrinterUri(uri.Host);
        }

        /// <summary>
        /// Returns the text after the first ':' only when the text before it parses as a SID;
        /// otherwise the name comes back unchanged.
        /// </summary>
        public static string StripSidPrefixIfIsAUniversalPrintPrinterName(string printerName)
        {
            string printerNameToReturn = printerName;
            // Only the first ':' splits the name, so a name like "S-1-5-21:a:b" yields "a:b".
            int iIndex = printerName.IndexOf(':');

            if (-1 != iIndex)
            {
                //  This index probably indicates that this printer resource was referenced using the sharename GUID:UP printer name format.  
                //  If it's actually a UP printer name then the actual printer name is the stuff after ':'.
                string sSid = printerName.Substring(0, iIndex);

                // The SecurityIdentifier constructor is used purely as a parser here; the object
                // is discarded and any exception just leaves the name as given.
                try
                {
                    //  Will this string pass as a valid SID
                    SecurityIdentifier sid = new SecurityIdentifier(sSid);  //  Will throw if it's not a SID
    
                    //  Apparently this is a GUID:UP printer name.  Strip off the GUID so we can match the actual UP printer name.
                    printerNameToReturn = printerName.Substring(iIndex + 1);
                }
                catch  {}
            }

            return printerNameToReturn;
        }
    }
}
