/*
 * Caches one XML string per printer, the original user default print ticket, in a file in the
 * app's local cache folder. The file name is built from the printer name plus a fixed suffix, and
 * the entry is keyed by the printer name with any Universal Print SID prefix stripped. Each
 * instance reads the file lazily and keeps retrying until one read succeeds. The cache counts as
 * dirty when the read fails or the file has no entry for the printer. Reads return the stored XML
 * only when the cache is clean and the XML is non-empty. Static helpers build instances from queue
 * names, delete one queue's file, or remove files whose printer no longer exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Obrefen.Printers.Extensions.Common.Utility;
using Windows.Storage;
using System.Threading;
using BrabeVik.PrintHelper;
using Windows.Devices.Enumeration;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    public sealed class OriginalUserDefaultPrintTicketCache : DiskBackedInMemoryDataCache<OriginalUserDefaultPrintTicketCacheInfo>
    {
        /// <summary>
        /// A single static semaphore allowing one holder, passed by ref to the base, so every
        /// instance of this class hands the base the same semaphore.
        /// </summary>
        private static SemaphoreSlim _OriginalUserDefaultPrintTicketCacheSemaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Appended to every file name, and also used by the sweep to tell this class's files apart
        /// from other cache files in the same folder.
        /// </summary>
        private static string _cacheFileNameSuffix = "_OriginalUserDefaultPT";
        /// <summary>
        /// Stays false after a failed read, so the next request tries the disk again.
        /// </summary>
        bool _cacheInfoOnDiskSuccessfullyRead = false;
        bool _cacheInfoFromCurrentDataCalculated = false;
        private string _realPrinterName = "";
        /// <summary>
        /// Overwritten through the out parameter of every TryGetValue call below, not only at
        /// construction.
        /// </summary>
        OriginalUserDefaultPrintTicketCacheInfo _cachedInfoOnDisk = new OriginalUserDefaultPrintTicketCacheInfo();
        OriginalUserDefaultPrintTicketCacheInfo _cacheInfoFromCurrentData = new OriginalUserDefaultPrintTicketCacheInfo();

        /// <summary>
        /// The file name is the safe name plus the suffix, so a safe name "P1" gives
        /// "P1_OriginalUserDefaultPT". The unstripped real name is kept separately as the entry
        /// key.
        /// </summary>
        public OriginalUserDefaultPrintTicketCache(string realPrinterName, string fileNameFromPrinterName)
                        : base(fileNameFromPrinterName + _cacheFileNameSuffix, ref _OriginalUserDefaultPrintTicketCacheSemaphoreSlim, Windows.Storage.ApplicationData.Current.LocalCacheFolder, false)
        {
            _realPrinterName = realPrinterName;
        }

        /// <summary>
        /// Applies the same two name transforms as the sweep and InvalidateCacheForQueue, so all of
        /// them arrive at the same file for a given queue.
        /// </summary>
        public static OriginalUserDefaultPrintTicketCache ConstructFromQueueName(string queueName)
        {
            string realPrinterName = UniversalPrintDeviceUtility.StripSidPrefixIfIsAUniversalPrintPrinterName(queueName);
            string fileNameFromPrinterName = FileUtility.MakeSafeFileNameFromPrinterName(realPrinterName);
            OriginalUserDefaultPrintTicketCache cache = new OriginalUserDefaultPrintTicketCache(realPrinterName, fileNameFromPrinterName);
            return cache;
        }

        /// <summary>
        /// Returns (true, "No Cache File") when the file could not be read, and (true, "Cache
        /// Stale") when the file was read but holds no entry for this printer. Otherwise it returns
        /// (false, ""), after loading the entry into _cachedInfoOnDisk and preparing the
        /// current-data entry.
        /// </summary>
        public Tuple<bool, string> IsCacheDirty()
        {
            bool isCacheDirty = false;
            string dirtinessReasonText = "";

            ReadCacheInfoFromDiskOnFirstRequest();
            if (_cacheInfoOnDiskSuccessfullyRead)
            {
                if (TryGetValue(_realPrinterName, out _cachedInfoOnDisk))
                {
                    CalculateCacheValuesFromCurrentDataOnFirstRequest();
                }
                else
                {
                    dirtinessReasonText = "Cache Stale";
                    isCacheDirty = true;
                }
            }
            else
            {
                dirtinessReasonText = "No Cache File";
                isCacheDirty = true;
            }

            if (isCacheDirty)
            {
                Logging.Log1("Original User Default PrintTicket Cache is dirty [" + dirtinessReasonText + "]");
            }
            else
            {
                Logging.Log1("Original User Default PrintTicket Cache is valid");
            }

            return new Tuple<bool, string>(isCacheDirty, dirtinessReasonText);
        }

        /// <summary>
        /// Enumerates the associated printers and delegates the sweep to the overload, returning
        /// how many files it deleted.
        /// </summary>
        public static async Task<int> InvalidateCachesForNonExistentPrintersAsync()
        {
            var allPrintersDeviceInfoCollection = await Extensions.StoreApp.Devices.DeviceEnumerationUtilities.EnumerateAssociatedPrintersAsync().ConfigureAwait(false);
            int count = await InvalidateCachesForNonExistentPrintersAsync(allPrintersDeviceInfoCollection).ConfigureAwait(false);
            return count;
        }

        /// <summary>
        /// Lists all cache files, keeps those carrying the suffix and removes each existing
        /// printer's file from the list; whatever remains is deleted. Example: with files
        /// A_OriginalUserDefaultPT, B_OriginalUserDefaultPT and other.dat, and only printer A
        /// present, other.dat is filtered out, A matches, and B is deleted, so the method returns
        /// 1.
        /// </summary>
        public static  async Task<int> InvalidateCachesForNonExistentPrintersAsync(List<DeviceInformation> allPrintersDeviceInfoCollection)
        {
            int count = 0;
            try
            {
                var cacheFiles = await GetListOfAllCacheFiles().ConfigureAwait(false);
                // A substring test, so any file name containing the suffix anywhere counts as
                // managed by this class.
                int removedCount = cacheFiles.RemoveAll(file => !file.Name.Contains(_cacheFileNameSuffix));
                Logging.Log2($"Task 26006: Identified {cacheFiles.Count} cache files managed by this class out of {cacheFiles.Count + removedCount} cache files");

                Logging.Log2($"Task 26006: Found {allPrintersDeviceInfoCollection.Count} printers");
                foreach (var printer in allPrintersDeviceInfoCollection)
                {
                    using (Logging.LogIndentForScope())
                    {
                        // The instance is built only to compute the file name through the same
                        // transforms used when the file was written.
                        OriginalUserDefaultPrintTicketCache cache = OriginalUserDefaultPrintTicketCache.ConstructFromQueueName(printer.Name);
                        string cacheFileNameForThisPrinter = cache.GetCacheFileName();
                        // Case-insensitive. The number of matches removed selects which message is
                        // logged; zero simply means this printer has no file yet.
                        switch (cacheFiles.RemoveAll(file => file.Name.Equals(cacheFileNameForThisPrinter, StringComparison.OrdinalIgnoreCase)))
                        {
                            case 0:
                                Logging.Log2($"Task 26006: No cache file established for this printer, '{printer.Name}', yet");
                                break;

                            case 1:
                                Logging.Log2($"Task 26006: Existing printer, '{printer.Name}', has a cache file");
                                break;

                            default:
                                ObrefenDebug.Unreachable($"Task 26006: Multiple cache files found for printer, '{printer.Name}', which should never happen!");
                                break;
                        }
                    }
                }

                // Whatever cacheFiles remain at this point are obsolete cache files that should be removed
                Logging.Log2($"Task 26006: Found {cacheFiles.Count} obsolete cache files for non-existent printers");
                foreach (var cacheFile in cacheFiles)
                {
                    using (Logging.LogIndentForScope())
                    {
                        // The counter is raised before the delete. If DeleteAsync throws, the
                        // catch ends the sweep and the returned count already includes that file.
                        count++;
                        Logging.Log2($"Task 26006: Removing obsolete Original User Default PrintTicket Cache file, {cacheFile.Name}");
                        await cacheFile.DeleteAsync();
                    }
                }
            }
            catch(Exception e)
            {
                ObrefenDebug.Unreachable($"Exception caught while trying to invalidate caches for non-existent printers: {e.Message}");
            }
            return count;
        }

        /// <summary>
        /// Starts the base's asynchronous invalidation without awaiting it, so this method can
        /// return before the file is gone.
        /// </summary>
        public static void InvalidateCacheForQueue(string queueName)
        {
            string realPrinterName = UniversalPrintDeviceUtility.StripSidPrefixIfIsAUniversalPrintPrinterName(queueName);
            string safeFileNameFromPrinterName = FileUtility.MakeSafeFileNameFromPrinterName(realPrinterName);

            OriginalUserDefaultPrintTicketCache cache = new OriginalUserDefaultPrintTicketCache(realPrinterName, safeFileNameFromPrinterName);
            Logging.LogFlow1("Delete OriginalUserDefaultPrintTicketCache cache file for printer, " + realPrinterName);
            cache.InvalidateCache_Async();
        }

        /// <summary>
        /// Loads from disk first when not yet loaded, then stamps the current-data entry with the
        /// given XML and the local time. It stores that entry under the real printer name, saves,
        /// and records it as the on-disk copy for this instance.
        /// </summary>
        public void UpdateCacheOnDisk(string originalUserdefaultPrintTicketXml)
        {
            ReadCacheInfoFromDiskOnFirstRequest();
            CalculateCacheValuesFromCurrentDataOnFirstRequest();
            _cacheInfoFromCurrentData._cachedOriginalUserDefaultPrintTicketXml = originalUserdefaultPrintTicketXml;
            _cacheInfoFromCurrentData._timestampLastCacheUpdate = DateTime.Now;
            AddOrUpdateEntry(_realPrinterName, _cacheInfoFromCurrentData);
            SaveToDisk();
            _cachedInfoOnDisk = _cacheInfoFromCurrentData;
        }

        /// <summary>
        /// Differs from UpdateCacheOnDisk only in using the asynchronous, non-mutex-protected read;
        /// the save itself is still the synchronous SaveToDisk.
        /// </summary>
        public async Task UpdateCacheOnDiskAsync(string originalUserdefaultPrintTicketXml)
        {
            await ReadCacheInfoFromDiskOnFirstRequestAsync();
            CalculateCacheValuesFromCurrentDataOnFirstRequest();
            _cacheInfoFromCurrentData._cachedOriginalUserDefaultPrintTicketXml = originalUserdefaultPrintTicketXml;
            _cacheInfoFromCurrentData._timestampLastCacheUpdate = DateTime.Now;
            AddOrUpdateEntry(_realPrinterName, _cacheInfoFromCurrentData);
            SaveToDisk();
            _cachedInfoOnDisk = _cacheInfoFromCurrentData;
        }

        /// <summary>
        /// Builds a throwaway instance for the queue; true only when a non-null, non-empty XML is
        /// cached.
        /// </summary>
        public static async Task<bool> DoesCachedOriginalUserDefaultPrintTicketXmlExistForQueue(string queueName)
        {
            OriginalUserDefaultPrintTicketCache cache = OriginalUserDefaultPrintTicketCache.ConstructFromQueueName(queueName);
            return string.IsNullOrEmpty(await cache.GetCachedOriginalUserDefaultPrintTicketXmlAsync()) == false;
        }

        public async Task<bool> DoesCachedOriginalUserDefaultPrintTicketXmlExistAsync()
        {
            return string.IsNullOrEmpty(await GetCachedOriginalUserDefaultPrintTicketXmlAsync()) == false;
        }

        public bool DoesCachedOriginalUserDefaultPrintTicketXmlExist()
        {
            return string.IsNullOrEmpty(GetCachedOriginalUserDefaultPrintTicketXml()) == false;
        }

        /// <summary>
        /// Returns null when the cache is dirty or the stored XML is empty.
        /// </summary>
        public async Task<string> GetCachedOriginalUserDefaultPrintTicketXmlAsync()
        {
            string originalUserDefaultPrintTicketXmlToReturn = null;
            var (isCacheDirty, dirtinessReasonText) = IsCacheDirty();
            if (isCacheDirty == false)
            {
                // IsCacheDirty reports clean only after a successful read, so the flag is already
                // true here and this call does no I/O.
                await ReadCacheInfoFromDiskOnFirstRequestAsync();
                // The length test reads the entry loaded by IsCacheDirty, and TryGetValue then
                // reloads _cachedInfoOnDisk from the in-memory map.
                if (_cacheInfoOnDiskSuccessfullyRead && (_cachedInfoOnDisk._cachedOriginalUserDefaultPrintTicketXml.Length > 0) && TryGetValue(_realPrinterName, out _cachedInfoOnDisk))
                {
                    originalUserDefaultPrintTicketXmlToReturn = _cachedInfoOnDisk._cachedOriginalUserDefaultPrintTicketXml;
                }
            }

            return originalUserDefaultPrintTicketXmlToReturn;
        }

        /// <summary>
        /// Synchronous twin of GetCachedOriginalUserDefaultPrintTicketXmlAsync, with the same null
        /// cases.
        /// </summary>
        public string GetCachedOriginalUserDefaultPrintTicketXml()
        {
            string originalUserDefaultPrintTicketXmlToReturn = null;
            var (isCacheDirty, dirtinessReasonText) = IsCacheDirty();
            if (isCacheDirty == false)
            {
                // Also a no-op on this path for the same reason: not dirty implies the read
                // already succeeded.
                ReadCacheInfoFromDiskOnFirstRequest();
                if (_cacheInfoOnDiskSuccessfullyRead && (_cachedInfoOnDisk._cachedOriginalUserDefaultPrintTicketXml.Length > 0) && TryGetValue(_realPrinterName, out _cachedInfoOnDisk))
                {
                    originalUserDefaultPrintTicketXmlToReturn = _cachedInfoOnDisk._cachedOriginalUserDefaultPrintTicketXml;
                }
            }

            return originalUserDefaultPrintTicketXmlToReturn;
        }

        /// <summary>
        /// Asks the base to skip saving data as cache if newer, and to leave the file in place on a
        /// mismatch. The boolean result becomes the read flag.
        /// </summary>
        private void ReadCacheInfoFromDiskOnFirstRequest()
        {
            if (_cacheInfoOnDiskSuccessfullyRead == false)
            {
                _cacheInfoOnDiskSuccessfullyRead = ReadFromDisk(skipSaveDataAsCacheIfNewer: true, removeCacheFileFromDiskIfMismatchDetected: false);
            }
        }

        /// <summary>
        /// Uses the base's read variant without the mutex; the flag is set only from its result.
        /// </summary>
        private async Task ReadCacheInfoFromDiskOnFirstRequestAsync()
        {
            if (_cacheInfoOnDiskSuccessfullyRead == false)
            {
                var success = await ReadFromDisk_NotMutexProtected_Async().ConfigureAwait(false);
                _cacheInfoOnDiskSuccessfullyRead = success;
            }
        }

        /// <summary>
        /// Runs once per instance and resets the outgoing entry to the current time and an empty
        /// XML before callers fill in the real XML.
        /// </summary>
        private void CalculateCacheValuesFromCurrentDataOnFirstRequest()
        {
            if (_cacheInfoFromCurrentDataCalculated == false)
            {
                _cacheInfoFromCurrentData._timestampLastCacheUpdate = DateTime.Now;
                _cacheInfoFromCurrentData._cachedOriginalUserDefaultPrintTicketXml = "";
                _cacheInfoFromCurrentDataCalculated = true;
            }
        }
    }
}
