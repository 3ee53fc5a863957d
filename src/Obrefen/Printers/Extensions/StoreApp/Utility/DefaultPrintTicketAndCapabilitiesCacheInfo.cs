/*
 * Holds the cached default print ticket, printer default print ticket and print capabilities XML,
 * together with their update timestamps, as an entry derived from CachedObjectInfo. It marks
 * itself with version identifier 3, counts as stale once more than seven days have passed since
 * _timestampLastCacheUpdate, and prefers whichever entry has the later LastModified.
 */
using System;
using System.IO;
using Windows.Storage;
using System.Runtime.CompilerServices;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    /// <summary>
    /// Cache File Structure:
    /// Windows10ExtensionPrintTicketXmlString
    /// DefaultPrinterPrintTicketXmlString
    /// CapabilitiesXmlString
    /// </summary>
    public class DefaultPrintTicketAndCapabilitiesCacheInfo : CachedObjectInfo
    {
        private static TimeSpan _expirationLimit = TimeSpan.FromDays(7);
        
        internal static int defaultPrintTicketAndCapabilitiesCacheInfoVersionIdentifierValue = 3;

        public System.DateTime _timestampLastCacheUpdate = System.DateTime.MinValue;
        public System.DateTime _timestampLastPdcCacheUpdate = System.DateTime.MinValue;
        public string _cachedDefaultPrintTicketXml = "";
        public string _cachedPrinterDefaultPrintTicketXml = "";
        public string _cachedPrintCapabiltiesXml = "";

        public DefaultPrintTicketAndCapabilitiesCacheInfo()
        {
            this.cacheEntryVersionIdentifier = defaultPrintTicketAndCapabilitiesCacheInfoVersionIdentifierValue;
        }

        /// <summary>
        /// A new instance is stale at once because its timestamp starts at DateTime.MinValue; an
        /// entry updated 8 days ago is stale, while one updated exactly 7 days ago is not, because
        /// the comparison is strict.
        /// </summary>
        public override bool IsStale()
        {
            return ((System.DateTime.Now - this._timestampLastCacheUpdate) > _expirationLimit);
        }

        /// <summary>
        /// When the two LastModified values are equal, this entry is kept.
        /// </summary>
        public override bool IsOtherObjectBetterThanThisOneToKeepForCachingPurposes(CachedObjectInfo other)
        {
            // Check timestamps
            bool result = (this.LastModified < other.LastModified);
            return result;
        }
    }
}
