/*
 * Keeps a dictionary of entries in memory and mirrors it to one XML file named after the cache.
 * TryGetValue, AddOrUpdateEntry and PurgeStaleCacheEntries change memory only; nothing reaches
 * disk until SaveToDisk runs, or until a ReadFromDisk writes back. Reads merge the file into
 * memory entry by entry, dropping entries of another version and keeping the memory entry where
 * the disk copy judges it better to keep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Windows.Storage;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    /// <summary>
    /// Entries keyed by printer name, held in memory and kept in one XML file per cache in the
    /// cache folder. Disk access goes through the semaphore that the subclass shares between its
    /// instances, except in the _NotMutexProtected_ variant.
    /// </summary>
    public abstract class DiskBackedInMemoryDataCache<T> where T : CachedObjectInfo, new()
    {
        private const string _cacheFileExtension = ".cache.xml";

        public class CacheEntry
        {
            public string Key;
            public T Value;
        }

        /// <summary>
        /// A static field of a generic class exists once per T, so each closed cache type has one
        /// serializer, built a single time.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(List<CacheEntry>));

        private readonly string _cacheName;
        private readonly SemaphoreSlim _semaphoreSlim;
        private readonly StorageFolder _cacheFolder;
        private readonly Dictionary<string, T> _entries = new Dictionary<string, T>();

        /// <summary>
        /// The semaphore is stored rather than created, so every cache built with the same one
        /// serializes its disk access through it.
        /// </summary>
        protected DiskBackedInMemoryDataCache(string cacheName, ref SemaphoreSlim semaphoreSlim, StorageFolder cacheFolder, bool flag)
        {
            _cacheName = cacheName;
            _semaphoreSlim = semaphoreSlim;
            _cacheFolder = cacheFolder;
        }

        private string CacheFilePath => Path.Combine(_cacheFolder.Path, GetCacheFileName());

        public string GetCacheFileName()
        {
            return _cacheName + _cacheFileExtension;
        }

        /// <summary>
        /// Lists the app's LocalCacheFolder, not this cache's folder, and returns every file with
        /// the extension, whichever cache wrote it.
        /// </summary>
        public static async Task<List<StorageFile>> GetListOfAllCacheFiles()
        {
            var files = await ApplicationData.Current.LocalCacheFolder.GetFilesAsync();
            return files.Where(file => file.Name.EndsWith(_cacheFileExtension)).ToList();
        }

        public bool TryGetValue(string key, out T value)
        {
            return _entries.TryGetValue(key, out value);
        }

        public void AddOrUpdateEntry(string key, T value)
        {
            _entries[key] = value;
        }

        public void PurgeStaleCacheEntries()
        {
            // The keys are copied with ToList first, because removing from a Dictionary while it
            // is being enumerated throws.
            foreach (string key in _entries.Where(entry => entry.Value.IsStale()).Select(entry => entry.Key).ToList())
            {
                Logging.Log2($"Purging stale '{_cacheName}' cache entry for '{key}'");
                _entries.Remove(key);
            }
        }

        /// <summary>
        /// Merges the file's entries into memory; false when there is no file or it can't be read. Entries of another
        /// version are dropped (and the file deleted when asked). An entry in memory that is better
        /// to keep than the file's stays, and unless skipped, is saved back.
        /// </summary>
        public bool ReadFromDisk(bool skipSaveDataAsCacheIfNewer, bool removeCacheFileFromDiskIfMismatchDetected)
        {
            _semaphoreSlim.Wait();
            try
            {
                return ReadFromDiskCore(skipSaveDataAsCacheIfNewer, removeCacheFileFromDiskIfMismatchDetected);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Skip-save true and delete false mean this variant only reads and merges; it never writes
        /// or deletes the file.
        /// </summary>
        public Task<bool> ReadFromDisk_NotMutexProtected_Async()
        {
            return Task.Run(() => ReadFromDiskCore(true, false));
        }

        public void SaveToDisk()
        {
            _semaphoreSlim.Wait();
            try
            {
                WriteToDisk();
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public async Task InvalidateCache_Async()
        {
            await _semaphoreSlim.WaitAsync().ConfigureAwait(false);
            try
            {
                // Only the file is removed; the entries in memory stay, and the next SaveToDisk
                // writes them again.
                File.Delete(CacheFilePath);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        private bool ReadFromDiskCore(bool skipSaveDataAsCacheIfNewer, bool removeCacheFileFromDiskIfMismatchDetected)
        {
            if (!File.Exists(CacheFilePath))
            {
                return false;
            }

            List<CacheEntry> entriesOnDisk;
            try
            {
                using (var stream = File.OpenRead(CacheFilePath))
                {
                    entriesOnDisk = (List<CacheEntry>)_serializer.Deserialize(stream);
                }
            }
            catch (InvalidOperationException e)
            {
                // A damaged file reads as no file; the next save replaces it.
                Logging.LogErr($"'{_cacheName}' cache file could not be read: {e.Message}");
                return false;
            }

            // The current version is the identifier a new T() carries; a disk entry with any other
            // value, or with no value at all, counts as a mismatch.
            int currentVersionIdentifier = new T().cacheEntryVersionIdentifier;
            bool fMismatchDetected = false;
            bool fMemoryIsNewer = false;
            foreach (CacheEntry entry in entriesOnDisk)
            {
                if (entry.Value == null || entry.Value.cacheEntryVersionIdentifier != currentVersionIdentifier)
                {
                    Logging.Log2($"Dropping '{_cacheName}' cache entry for '{entry.Key}' of another version");
                    fMismatchDetected = true;
                }
                else if (_entries.TryGetValue(entry.Key, out T inMemory) && entry.Value.IsOtherObjectBetterThanThisOneToKeepForCachingPurposes(inMemory))
                {
                    // The disk copy judges the memory entry better, so memory keeps its value and
                    // a save-back is flagged; for example, with key A in both places and the disk
                    // copy preferring memory's, A stays as in memory and the file is rewritten
                    // unless skipped.
                    fMemoryIsNewer = true;
                }
                else
                {
                    // Otherwise the disk entry wins, both for keys that memory lacks and for keys
                    // whose disk copy is not beaten.
                    _entries[entry.Key] = entry.Value;
                }
            }

            // Deletion takes precedence: with both a mismatch and a better memory entry, and
            // deletion requested, the file is removed and not rewritten. True is returned even
            // when every entry was dropped.
            if (fMismatchDetected && removeCacheFileFromDiskIfMismatchDetected)
            {
                File.Delete(CacheFilePath);
            }
            else if (fMemoryIsNewer && !skipSaveDataAsCacheIfNewer)
            {
                WriteToDisk();
            }
            return true;
        }

        private void WriteToDisk()
        {
            // The file is rebuilt from the whole dictionary, and File.Create truncates the old
            // one, so entries purged from memory disappear from disk as well.
            var entries = _entries.Select(entry => new CacheEntry { Key = entry.Key, Value = entry.Value }).ToList();
            using (var stream = File.Create(CacheFilePath))
            {
                _serializer.Serialize(stream, entries);
            }
        }
    }
}
