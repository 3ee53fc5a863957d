/*
 * Defines the base type for cached entries. Every override point defaults to "not stale", "not
 * kept during merge", an earliest-possible LastModified and an empty dump string. Only the
 * comparison between two entries must be supplied by each subclass.
 */
using System;
using System.Xml.Linq;


using Obrefen.Printers.Extensions.StoreApp.Devices;

using Windows.Storage;

using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    public abstract class CachedObjectInfo
    {
        /// <summary>
        /// Starts at -1, so an entry whose version has never been assigned can be told apart from
        /// any assigned non-negative version.
        /// </summary>
        public int cacheEntryVersionIdentifier = -1;

        public virtual bool IsStale()
        {
            return false;
        }

        public virtual bool ShouldKeepDuringMerge()
        {
            return false;
        }

        public virtual DateTime LastModified
        {
            get
            {
                return DateTime.MinValue;
            }
        }

        public abstract bool IsOtherObjectBetterThanThisOneToKeepForCachingPurposes(CachedObjectInfo other);

        public virtual string DumpKeyCacheElementInfo()
        {
            return "";
        }
    }
}
