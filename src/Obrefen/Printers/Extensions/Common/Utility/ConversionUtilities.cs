using System;

#pragma warning disable 95

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// Utility class for converting simple types such as converting strings nad variant types and vice versa
    /// </summary>
    public sealed class ConversionUtilities
    {
        /// <summary>
        /// Converts a printer name into a safe file name.
        /// </summary>
        /// <param name="sPrinterName">Printer name to convert</param>
        /// <returns>Converted file name</returns>
        public static string ConvertPrinterNameToSafeFileName(string sPrinterName)
        {

            // Replace backslashes
            string sFileName = sPrinterName;   // Initialize for later

            // Each reserved character becomes a comma plus two letters, e.g. "\\srv\Lab:1" becomes
            // ",BS,BSsrv,BSLab,CN1"; ConvertSafeFileNameToPrinterName must undo exactly these
            // markers.
            sFileName = sFileName.Replace("\\", ",BS");

            sFileName = sFileName.Replace("/", ",FS");

            sFileName = sFileName.Replace(":", ",CN");

            sFileName = sFileName.Replace("*", ",AS");

            sFileName = sFileName.Replace("?", ",QM");

            sFileName = sFileName.Replace("\"", ",DQ");

            sFileName = sFileName.Replace("<", ",LT");

            sFileName = sFileName.Replace(">", ",GT");

            sFileName = sFileName.Replace("|", ",PI");

            // If string ends in a space
            if (sFileName.EndsWith(" "))
            {
                // Only one trailing space is marked; a name ending in two spaces keeps the earlier
                // one.
                sFileName = sFileName.Substring(0, sFileName.Length - 1) + ",SP";
            }
            // If string ends in a period
            if (sFileName.EndsWith("."))
            {
                // Checked after the space step, so "Lab. " becomes "Lab.,SP" and its period stays
                // unmarked.
                sFileName = sFileName.Substring(0, sFileName.Length - 1) + ",DT";
            }

            return sFileName;
        }

        /// <summary>
        /// Converts a filename into a printer name
        /// </summary>
        /// <param name="sFileName">File name to convert</param>
        /// <returns>Converted printer name</returns>
        public static string ConvertSafeFileNameToPrinterName(string sFileName)
        {

            // Backslash
            string sPrinterName = sFileName;

            // A printer name that already contains a marker such as ",BS" is turned into the
            // reserved character here, so the round trip is not exact for such names.
            sPrinterName = sPrinterName.Replace(",BS", "\\");

            sPrinterName = sPrinterName.Replace(",FS", "/");

            sPrinterName = sPrinterName.Replace(",CN", ":");

            sPrinterName = sPrinterName.Replace(",AS", "*");

            sPrinterName = sPrinterName.Replace(",QM", "?");

            sPrinterName = sPrinterName.Replace(",DQ", "\"");

            sPrinterName = sPrinterName.Replace(",LT", "<");

            sPrinterName = sPrinterName.Replace(",GT", ">");

            sPrinterName = sPrinterName.Replace(",PI", "|");

            // Restore space marker
            sPrinterName = sPrinterName.Replace(",SP", " ");
            // Restore period marker
            sPrinterName = sPrinterName.Replace(",DT", ".");

            return sPrinterName;
        }
    }
}
