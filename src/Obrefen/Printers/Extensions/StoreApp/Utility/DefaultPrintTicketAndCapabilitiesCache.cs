/*
 * Keeps a per-printer cache of the user default PrintTicket, the printer default PrintTicket and
 * the PrintCapabilities XML. The data lives in a disk-backed in-memory store, keyed by the real
 * printer name, in the app's local cache folder under a file named from the printer plus
 * "_DefaultPTAndPC". Disk data is read lazily on the first request, and the result is remembered
 * in a flag. The cache counts as dirty when its stored PDC cache timestamp is older than the one
 * given at construction. Static helpers build a short-lived instance per queue to invalidate the
 * file or patch just the user default ticket, and a second class defines a cache entry that never
 * goes stale.
 */
namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    // NO-under-lint-start
    // NO-operator-lint-start

    using BrabeVik.PrintHelper;

    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Windows.Storage;

    using Obrefen.Printers.Extensions.Common.Utility;

    /// <summary>
    /// Logic to cache Obrefen printer-specific PrintTicket and PrintCapabilities XML data
    /// </summary>
    public sealed class DefaultPrintTicketAndCapabilitiesCache : DiskBackedInMemoryDataCache<DefaultPrintTicketAndCapabilitiesCacheInfo>
    {
        /// <summary>
        /// Semaphore to sync access to the DefaultPrintTicketAndCapabilities cache
        /// </summary>
        private static SemaphoreSlim _DefaultPrintTicketAndCapabilitiesCacheSemaphoreSlim = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Holds the result of the last disk read. A failed read leaves it false, so the next
        /// request tries the read again instead of trusting empty data.
        /// </summary>
        private bool _cacheInfoOnDiskSuccessfullyRead = false;
        /// <summary>
        /// Guards CalculateCacheValuesFromCurrentDataOnFirstRequest so the current-data entry is
        /// seeded only once per instance; later updates overwrite its fields rather than reseed
        /// them.
        /// </summary>
        private bool _cacheInfoFromCurrentDataCalculated = false;

        private string _realPrinterName = "";
        /// <summary>
        /// Set from the constructor argument and copied into the current-data entry, where it
        /// becomes the reference time for dirtiness checks.
        /// </summary>
        public DateTime _timestampLastPdcCacheUpdate = DateTime.MinValue;
        /// <summary>
        /// Replaced through the out parameter on every TryGetValue lookup, and after an update it
        /// points at the same object as _cacheInfoFromCurrentData.
        /// </summary>
        private DefaultPrintTicketAndCapabilitiesCacheInfo _cachedInfoOnDisk = new DefaultPrintTicketAndCapabilitiesCacheInfo();
        private DefaultPrintTicketAndCapabilitiesCacheInfo _cacheInfoFromCurrentData = new DefaultPrintTicketAndCapabilitiesCacheInfo();
    
        /// <summary>
        /// The semaphore passed to the base is static, so every instance of this class, for any
        /// printer, shares that one lock.
        /// </summary>
        public DefaultPrintTicketAndCapabilitiesCache (string realPrinterName, string fileNameFromPrinterName, DateTime timestampLastPdcCacheUpdate)
            : base(fileNameFromPrinterName + "_DefaultPTAndPC", 
                   ref _DefaultPrintTicketAndCapabilitiesCacheSemaphoreSlim,
                   ApplicationData.Current.LocalCacheFolder,
                   false)
        {
            _realPrinterName = realPrinterName;
            _timestampLastPdcCacheUpdate = timestampLastPdcCacheUpdate;
        }

        /// <summary>
        /// Checks whether the cache is dirty. This updates cache.
        /// </summary>
        public async Task<Tuple<bool,string>> IsCacheDirtyAsync()
        {
            bool fCacheIsDirty = false;
            string sReason = "";

            // Loads the disk data if no earlier call managed to; everything below depends on
            // _cacheInfoOnDiskSuccessfullyRead.
            await ReadCacheInfoFromDiskOnFirstRequestAsync();

            if ( _cacheInfoOnDiskSuccessfullyRead == true )
            {
			    // A failed lookup means the file loaded but holds no entry for this printer, which
			    // is reported as "Cache Stale".
			    if ( TryGetValue (_realPrinterName, out _cachedInfoOnDisk) == true ) //then we have already successfully read in the cached info from disk
			    {
                    Logging.Log1 (string.Format ("Cached PDC Cache Last Update Time ({0})", _cachedInfoOnDisk._timestampLastPdcCacheUpdate));

                    CalculateCacheValuesFromCurrentDataOnFirstRequest();

                    // Strict less-than, so an equal or newer stored time keeps the cache valid;
                    // for example, stored 10:00 against current 10:05 marks it dirty.
                    if ( _cachedInfoOnDisk._timestampLastPdcCacheUpdate < _cacheInfoFromCurrentData._timestampLastPdcCacheUpdate )  //if there is a timestamp difference
			        {
				        // sReason is still empty when this runs, so the separator is skipped and
				        // the reason is just "PDC Cache Changed".
				        sReason = sReason + (string.IsNullOrEmpty (sReason) == true ? "" : ", ") + "PDC Cache Changed";
                        fCacheIsDirty = true;
                    }
                }
			    else
			    {
				    sReason = "Cache Stale";
				    fCacheIsDirty = true;
			    }
            }
            else    //then we did not find a cached info file on disk
            {
                sReason = "No Cache File";
                fCacheIsDirty = true;
            }

            if ( fCacheIsDirty == true )
            {
                Logging.Log1 ("Default PrintTicket and Caps Cache is dirty [" + sReason + "]");
            }
            else
            {
                Logging.Log1 ("Default PrintTicket and Caps Cache is valid");
            }

            // Item1 is the dirty flag and Item2 is one of "No Cache File", "Cache Stale", "PDC
            // Cache Changed", or empty when the cache is valid.
            return new Tuple<bool, string> (fCacheIsDirty, sReason);
        }

        /// <summary>
        /// Derives the printer name and file name the same way as
        /// UpdateDefaultPrintTicketIfCacheExists, so both helpers address the same cache file for a
        /// queue.
        /// </summary>
        public static void InvalidateCacheForQueue (string queueName, DateTime timestampLastPdcCacheUpdate)
        {
            //---------------------------------------------------------------------
            string   sRealPrintQueueName = UniversalPrintDeviceUtility.StripSidPrefixIfIsAUniversalPrintPrinterName (queueName);
            string   sSafeFileName       = FileUtility.MakeSafeFileNameFromPrinterName (sRealPrintQueueName);
            var      dptacCache          = new DefaultPrintTicketAndCapabilitiesCache (sRealPrintQueueName, sSafeFileName, timestampLastPdcCacheUpdate);
            //---------------------------------------------------------------------
            Logging.LogFlow1 ("Delete DefaultPrintTicketAndCapabilitiesCache cache file for printer, " + sRealPrintQueueName);
            dptacCache.InvalidateCache_Async();
        }

        public static bool UpdateDefaultPrintTicketIfCacheExists (string queueName, DateTime timestampLastPdcCacheUpdate, string userDefaultPrintTicketXml)
        {
            //---------------------------------------------------------------------
            string   sRealPrintQueueName = UniversalPrintDeviceUtility.StripSidPrefixIfIsAUniversalPrintPrinterName (queueName);
            string   sSafeFileName       = FileUtility.MakeSafeFileNameFromPrinterName (sRealPrintQueueName);
            var      dptacCache          = new DefaultPrintTicketAndCapabilitiesCache (sRealPrintQueueName, sSafeFileName, timestampLastPdcCacheUpdate);
            //---------------------------------------------------------------------
            string   sPrintCapabilitiesXml = "";
            string   sPrinterDefaultPrintTicketXml = "";
            // Blocks the calling thread until both async getters finish, so this synchronous
            // method can use them. The first getter performs the disk read and the second reuses
            // it because the read flag is already set.
            Task.Run (async () =>
                      {
                          sPrintCapabilitiesXml        = await dptacCache.GetCachedPrintCapabilitiesXmlAsync().ConfigureAwait (false);
                          sPrinterDefaultPrintTicketXml = await dptacCache.GetCachedPrinterDefaultPrintTicketXmlAsync().ConfigureAwait (false);
                          return;
                      }).GetAwaiter().GetResult();
            //---------------------------------------------------------------------
            if ( ( string.IsNullOrEmpty (sPrintCapabilitiesXml)                  == false ) &&
                 ( string.IsNullOrEmpty (sPrinterDefaultPrintTicketXml)          == false ) &&
                 ( string.IsNullOrEmpty (userDefaultPrintTicketXml) == false ) )     //then a cache file exists ... so update it
            {
                // All three strings must be non-empty, and the getters return null when the entry
                // or field is missing. The new user ticket is written together with the existing
                // printer ticket and capabilities.
                dptacCache.UpdateCacheOnDisk (timestampLastPdcCacheUpdate, userDefaultPrintTicketXml, sPrinterDefaultPrintTicketXml, sPrintCapabilitiesXml);
                Logging.LogFlow1 ("Updated User Default PrintTicket XML in existing DefaultPrintTicketAndCapabilitiesCache cache file for printer, " + sRealPrintQueueName);
                return true;
            }

            //---------------------------------------------------------------------
            //if we get this far, then the code in the above blocks did NOT update the disk cache file with the new User Default PrintTicket XML, 
            //so invalidate the disk cache file.
            DefaultPrintTicketAndCapabilitiesCache.InvalidateCacheForQueue (queueName, timestampLastPdcCacheUpdate);

            // Reaching here means the file was not updated with the new user ticket, and the
            // invalidation above has already been requested.
            return false;
        }

        /// <summary>
        /// Synchronous twin of UpdateCacheOnDiskAsync; the two differ only in how the disk data is
        /// first read.
        /// </summary>
        public void UpdateCacheOnDisk (DateTime timestampLastPdcCacheUpdate, string userDefaultPrintTicketXml, string sPrinterDefaultPrintTicketXml, string printCapabilitiesXml)
        {
            // Loads disk state and seeds the current-data entry before it is filled in; each step
            // runs at most once per instance.
            ReadCacheInfoFromDiskOnFirstRequest();
            CalculateCacheValuesFromCurrentDataOnFirstRequest();

            _cacheInfoFromCurrentData._cachedDefaultPrintTicketXml = userDefaultPrintTicketXml;
            _cacheInfoFromCurrentData._cachedPrinterDefaultPrintTicketXml = sPrinterDefaultPrintTicketXml;
            _cacheInfoFromCurrentData._cachedPrintCapabiltiesXml = printCapabilitiesXml;

            _cacheInfoFromCurrentData._timestampLastPdcCacheUpdate = timestampLastPdcCacheUpdate;
		    // Local wall-clock time of this write, unlike the PDC timestamp, which the caller
		    // supplies.
		    _cacheInfoFromCurrentData._timestampLastCacheUpdate = System.DateTime.Now;

		    AddOrUpdateEntry (_realPrinterName, _cacheInfoFromCurrentData);
		    SaveToDisk();

		    // After saving, the on-disk view and the current-data entry are the same object, so
		    // later edits to one show in the other.
		    _cachedInfoOnDisk = _cacheInfoFromCurrentData;
        }

        /// <summary>
        /// The disk read is awaited, but SaveToDisk is still called synchronously.
        /// </summary>
        public async Task UpdateCacheOnDiskAsync (DateTime timestampLastPdcCacheUpdate, string userDefaultPrintTicketXml, string sPrinterDefaultPrintTicketXml, string printCapabilitiesXml)
        {
            await ReadCacheInfoFromDiskOnFirstRequestAsync();
            CalculateCacheValuesFromCurrentDataOnFirstRequest();

            _cacheInfoFromCurrentData._cachedDefaultPrintTicketXml = userDefaultPrintTicketXml;
            _cacheInfoFromCurrentData._cachedPrinterDefaultPrintTicketXml = sPrinterDefaultPrintTicketXml;
            _cacheInfoFromCurrentData._cachedPrintCapabiltiesXml = printCapabilitiesXml;

            _cacheInfoFromCurrentData._timestampLastPdcCacheUpdate = timestampLastPdcCacheUpdate;
            _cacheInfoFromCurrentData._timestampLastCacheUpdate = System.DateTime.Now;

            AddOrUpdateEntry (_realPrinterName, _cacheInfoFromCurrentData);
            SaveToDisk();

            _cachedInfoOnDisk = _cacheInfoFromCurrentData;
        }

        /// <summary>
        /// Returns null, never an empty string, when there is no readable file, no entry for this
        /// printer, or an empty stored ticket.
        /// </summary>
        public async Task<string> GetCachedUserDefaultPrintTicketXmlAsync()
        {
            string defaultPrintTicketXmlToReturn = null;

            await ReadCacheInfoFromDiskOnFirstRequestAsync();

            if ( _cacheInfoOnDiskSuccessfullyRead == true )
            {
			    // The && short-circuits, so the Length check runs only after a successful lookup.
			    if ( ( TryGetValue (_realPrinterName, out _cachedInfoOnDisk) == true ) &&
			         ( _cachedInfoOnDisk._cachedDefaultPrintTicketXml.Length > 0 ) )
			    {
				    defaultPrintTicketXmlToReturn = _cachedInfoOnDisk._cachedDefaultPrintTicketXml;
			    }
            }

            return defaultPrintTicketXmlToReturn;
        }

        public async Task<string> GetCachedPrinterDefaultPrintTicketXmlAsync()
        {
            string printerDefaultPrintTicketXmlToReturn = null;

            await ReadCacheInfoFromDiskOnFirstRequestAsync();

            if ( _cacheInfoOnDiskSuccessfullyRead == true )
            {
			    if ( ( TryGetValue (_realPrinterName, out _cachedInfoOnDisk) == true ) &&
			         ( _cachedInfoOnDisk._cachedPrinterDefaultPrintTicketXml.Length > 0 ) )
			    {
				    printerDefaultPrintTicketXmlToReturn = _cachedInfoOnDisk._cachedPrinterDefaultPrintTicketXml;
			    }
            }

            return printerDefaultPrintTicketXmlToReturn;
        }

        public async Task<string> GetCachedPrintCapabilitiesXmlAsync()
        {
            string printCapabilitiesXmlToReturn = null;
            // Unlike the other two getters, this one does not resume on the captured context after
            // the read.
            await ReadCacheInfoFromDiskOnFirstRequestAsync().ConfigureAwait (false);
            if (_cacheInfoOnDiskSuccessfullyRead == true)
            {
                if ((TryGetValue (_realPrinterName, out _cachedInfoOnDisk) == true) &&
                    (_cachedInfoOnDisk._cachedPrintCapabiltiesXml.Length > 0))
                {
                    printCapabilitiesXmlToReturn = _cachedInfoOnDisk._cachedPrintCapabiltiesXml;
                }
            }

            return printCapabilitiesXmlToReturn;
        }

        private void ReadCacheInfoFromDiskOnFirstRequest()
        {
            if ( _cacheInfoOnDiskSuccessfullyRead == false )
            {
                // The synchronous path reads through the base ReadFromDisk, while the async path
                // below uses the variant named as not mutex-protected.
                _cacheInfoOnDiskSuccessfullyRead = base.ReadFromDisk (true, false);
            }
        }

        private async Task ReadCacheInfoFromDiskOnFirstRequestAsync()
        {
            if ( _cacheInfoOnDiskSuccessfullyRead == false )
            {
                _cacheInfoOnDiskSuccessfullyRead = await ReadFromDisk_NotMutexProtected_Async().ConfigureAwait (false);
            }
        }

        /// <summary>
        /// Seeds the current-data entry with the constructor's PDC timestamp, the current time and
        /// empty XML strings; callers then overwrite the XML fields they want to store.
        /// </summary>
        private void CalculateCacheValuesFromCurrentDataOnFirstRequest()
        {
            if ( _cacheInfoFromCurrentDataCalculated == false )
            {
                _cacheInfoFromCurrentData._timestampLastCacheUpdate = DateTime.Now;
                _cacheInfoFromCurrentData._timestampLastPdcCacheUpdate = _timestampLastPdcCacheUpdate;
                _cacheInfoFromCurrentData._cachedDefaultPrintTicketXml = "";
                _cacheInfoFromCurrentData._cachedPrinterDefaultPrintTicketXml = "";
                _cacheInfoFromCurrentData._cachedPrintCapabiltiesXml = "";
                Logging.Log1 (string.Format ("Current PDC Cache Last Update Time ({0})", _cacheInfoFromCurrentData._timestampLastPdcCacheUpdate));
                _cacheInfoFromCurrentDataCalculated = true;
            }
        }

    }   //end - class DefaultPrintTicketAndCapabilitiesCache


    /// <summary>
    /// Cache entry holding an original user default PrintTicket XML with its last update time.
    /// </summary>
    public class OriginalUserDefaultPrintTicketCacheInfo : CachedObjectInfo
    {
        //Constructors
        public OriginalUserDefaultPrintTicketCacheInfo()
        {
            // Stamps each new entry with version identifier 1 from the static field below.
            this.cacheEntryVersionIdentifier = OriginalUserDefaultPrintTicketCacheInfoVersionIdentifierValue;
        }

        public DateTime _timestampLastCacheUpdate = DateTime.MinValue;
        public string _cachedOriginalUserDefaultPrintTicketXml = "";

        internal static int OriginalUserDefaultPrintTicketCacheInfoVersionIdentifierValue = 1;

        public override bool IsStale()
        {
            // An entry never expires by age, so it stays until it is replaced or removed.
            return ( false );    //never expires... until the printer is un-added from the system!
        }

        public override bool IsOtherObjectBetterThanThisOneToKeepForCachingPurposes (CachedObjectInfo other)
        {
            // Another entry wins only when its LastModified is strictly later; on equal times this
            // one is kept.
            return ( this.LastModified < other.LastModified );
        }

    }   //end - class OriginalUserDefaultPrintTicketCacheInfo


    // NO-under-lint-end
    // NO-operator-lint-end
}
