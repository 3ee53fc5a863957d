// Stand-in for the Windows Runtime's Windows.Storage: the app's folders, files and settings are real
// folders and files under PRINTHELPER_APPDATA (default ~/.local/share/PrintHelper).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, OpenIfExists = 3 }
    public enum NameCollisionOption { ReplaceExisting = 1 }
    public enum StorageDeleteOption { Default = 0, PermanentDelete = 1 }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public interface IStorageFile : IStorageItem { }
    public interface IStorageFolder : IStorageItem { }

    internal static class StandIn
    {
        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("PRINTHELPER_APPDATA");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "PrintHelper");
                }
                return Directory.CreateDirectory(root).FullName;
            }
        }

        internal static string Folder(params string[] parts) =>
            Directory.CreateDirectory(Path.Combine(new[] { Root }.Concat(parts).ToArray())).FullName;

        /// <summary>
        /// A lock that holds across processes (Mono does not enforce FileShare.None between them): the file
        /// "&lt;path&gt;.lock", created only if absent and removed when disposed. One left by a process that ended
        /// while holding it is taken over after 10 s.
        /// </summary>
        internal static FileStream Lock(string path)
        {
            string lockPath = path + ".lock";
            while (true)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(lockPath) > TimeSpan.FromSeconds(10) && File.Exists(lockPath))
                    {
                        File.Delete(lockPath);
                    }
                    Thread.Sleep(10);
                }
            }
        }

        internal static string UniqueName(string folder, string name)
        {
            string baseName = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            for (int i = 2; File.Exists(Path.Combine(folder, name)) || Directory.Exists(Path.Combine(folder, name)); i++)
            {
                name = $"{baseName} ({i}){ext}";
            }
            return name;
        }
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder => new StorageFolder(StandIn.Folder("LocalState"));
        public StorageFolder LocalCacheFolder => new StorageFolder(StandIn.Folder("LocalCache"));
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public IPropertySet Values { get; } = new PersistedPropertySet();
    }

    /// <summary>Settings kept in one file, read and written on every access so that processes sharing the folder share the values.</summary>
    internal sealed class PersistedPropertySet : IPropertySet
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(ValueSet));
        private static string FilePath => Path.Combine(StandIn.Root, "LocalSettings.xml");

        public object this[string key]
        {
            get
            {
                using (StandIn.Lock(FilePath))
                {
                    return Load().TryGetValue(key, out object value) ? value : null;
                }
            }
            set
            {
                using (StandIn.Lock(FilePath))
                {
                    ValueSet values = Load();
                    if (value == null) values.Remove(key); else values[key] = value;
                    string temp = FilePath + "." + Guid.NewGuid().ToString("N");
                    using (var stream = File.Create(temp))
                    {
                        Serializer.WriteObject(stream, values);
                    }
                    File.Copy(temp, FilePath, true);
                    File.Delete(temp);
                }
            }
        }

        private static ValueSet Load()
        {
            if (!File.Exists(FilePath)) return new ValueSet();
            using (var stream = File.OpenRead(FilePath))
            {
                return (ValueSet)Serializer.ReadObject(stream);
            }
        }

    }

    public sealed class StorageFolder : IStorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

        public string Name => global::System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options) => AsyncOperation.Run(() =>
        {
            string path = global::System.IO.Path.Combine(Path, desiredName);
            if (Directory.Exists(path))
            {
                switch (options)
                {
                    case CreationCollisionOption.ReplaceExisting: Directory.Delete(path, true); break;
                    case CreationCollisionOption.GenerateUniqueName: path = global::System.IO.Path.Combine(Path, StandIn.UniqueName(Path, desiredName)); break;
                }
            }
            return new StorageFolder(Directory.CreateDirectory(path).FullName);
        });

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => AsyncOperation.Run(() =>
        {
            string path = global::System.IO.Path.Combine(Path, desiredName);
            if (File.Exists(path))
            {
                switch (options)
                {
                    case CreationCollisionOption.OpenIfExists: return new StorageFile(path);
                    case CreationCollisionOption.GenerateUniqueName: path = global::System.IO.Path.Combine(Path, StandIn.UniqueName(Path, desiredName)); break;
                }
            }
            File.WriteAllBytes(path, new byte[0]);
            return new StorageFile(path);
        });

        public IAsyncOperation<StorageFile> GetFileAsync(string name) => AsyncOperation.Run(() =>
        {
            string path = global::System.IO.Path.Combine(Path, name);
            if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
            return new StorageFile(path);
        });

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync() =>
            AsyncOperation.Run<IReadOnlyList<StorageFile>>(() => Directory.GetFiles(Path).OrderBy(f => f).Select(f => new StorageFile(f)).ToList());

        public IAsyncOperation<IReadOnlyList<StorageFolder>> GetFoldersAsync() =>
            AsyncOperation.Run<IReadOnlyList<StorageFolder>>(() => Directory.GetDirectories(Path).OrderBy(f => f).Select(f => new StorageFolder(f)).ToList());

        public StorageFileQueryResult CreateFileQueryWithOptions(QueryOptions queryOptions) => new StorageFileQueryResult(this, queryOptions);
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Name => global::System.IO.Path.GetFileName(Path);
        public string Path { get; private set; }
        public StorageItemContentProperties Properties => new StorageItemContentProperties(Path);

        public IAsyncAction DeleteAsync() => DeleteAsync(StorageDeleteOption.Default);

        /// <summary>
        /// The option is ignored and the file is always deleted outright, whereas with Default
        /// Windows may move it to the Recycle Bin.
        /// </summary>
        public IAsyncAction DeleteAsync(StorageDeleteOption option) => AsyncAction.Run(() =>
        {
            if (!File.Exists(Path)) throw new FileNotFoundException("The system cannot find the file specified.", Path);
            File.Delete(Path);
        });

        public IAsyncAction RenameAsync(string desiredName, NameCollisionOption option) =>
            AsyncAction.Run(() => Path = MoveTo(global::System.IO.Path.GetDirectoryName(Path), desiredName, move: true));

        public IAsyncOperation<StorageFile> CopyAsync(IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) =>
            AsyncOperation.Run(() => new StorageFile(MoveTo(destinationFolder.Path, desiredNewName, move: false)));

        public IAsyncAction MoveAsync(IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) =>
            AsyncAction.Run(() => Path = MoveTo(destinationFolder.Path, desiredNewName, move: true));

        public IAsyncAction CopyAndReplaceAsync(IStorageFile fileToReplace) => AsyncAction.Run(() => File.Copy(Path, fileToReplace.Path, true));

        public IAsyncAction MoveAndReplaceAsync(IStorageFile fileToReplace) => AsyncAction.Run(() =>
        {
            File.Copy(Path, fileToReplace.Path, true);
            File.Delete(Path);
            Path = fileToReplace.Path;
        });

        /// <summary>
        /// Only Size is filled in, whereas Windows' BasicProperties also gives DateModified and
        /// ItemDate.
        /// </summary>
        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync() => AsyncOperation.Run(() => new BasicProperties((ulong)new FileInfo(Path).Length));

        private string MoveTo(string folder, string name, bool move)
        {
            string target = global::System.IO.Path.Combine(folder, name);
            File.Copy(Path, target, true);
            if (move && target != Path) File.Delete(Path);
            return target;
        }
    }

    public static class FileIO
    {
        public static IAsyncAction WriteTextAsync(IStorageFile file, string contents) => AsyncAction.Run(() => File.WriteAllText(file.Path, contents));
        public static IAsyncOperation<string> ReadTextAsync(IStorageFile file) => AsyncOperation.Run(() => File.ReadAllText(file.Path));
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size) { Size = size; }
        public ulong Size { get; }
    }

    public sealed class StorageItemContentProperties
    {
        private readonly string _path;
        internal StorageItemContentProperties(string path) { _path = path; }

        public IAsyncOperation<ImageProperties> GetImagePropertiesAsync() => AsyncOperation.Run(() => new ImageProperties(_path));
    }

    /// <summary>Width, height and resolution read from a JPEG file's JFIF and frame headers.</summary>
    public sealed class ImageProperties
    {
        private readonly double _horizontalResolution;

        /// <summary>
        /// Only JPEG headers are read, so for any other format Width, Height and resolution stay 0,
        /// whereas Windows reads the common image formats.
        /// </summary>
        internal ImageProperties(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            for (int i = 2; i + 9 < data.Length && data[i] == 0xFF; i += 2 + (data[i + 2] << 8 | data[i + 3]))
            {
                byte marker = data[i + 1];
                if (marker == 0xE0 && data[i + 11] != 0)
                {
                    int density = data[i + 12] << 8 | data[i + 13];
                    _horizontalResolution = data[i + 11] == 2 ? density * 2.54 : density;
                }
                else if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    Height = (uint)(data[i + 5] << 8 | data[i + 6]);
                    Width = (uint)(data[i + 7] << 8 | data[i + 8]);
                    break;
                }
            }
        }

        public uint Width { get; }
        public uint Height { get; }

        /// <summary>
        /// Only System.Image.HorizontalResolution can come back, and only when the JFIF header
        /// gives a density; any other requested property is left out, where Windows would look it
        /// up.
        /// </summary>
        public IAsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> propertiesToRetrieve) => AsyncOperation.Run<IDictionary<string, object>>(() =>
        {
            var properties = new Dictionary<string, object>();
            if (_horizontalResolution > 0 && propertiesToRetrieve.Contains("System.Image.HorizontalResolution"))
            {
                properties["System.Image.HorizontalResolution"] = _horizontalResolution;
            }
            return properties;
        });
    }
}

namespace Windows.Storage.Search
{
    public enum CommonFileQuery { OrderBySearchRank = 4 }
    public enum FolderDepth { Shallow = 0 }
    public enum IndexerOption { UseIndexerWhenAvailable = 0 }

    public struct SortEntry
    {
        public string PropertyName;
        public bool AscendingOrder;
    }

    public sealed class QueryOptions
    {
        private readonly List<string> _fileTypeFilter;

        /// <summary>
        /// The query kind is ignored and only the file type filter is kept, lowered so that
        /// extensions match without regard to case.
        /// </summary>
        public QueryOptions(CommonFileQuery query, IEnumerable<string> fileTypeFilter)
        {
            _fileTypeFilter = fileTypeFilter?.Select(t => t.ToLowerInvariant()).ToList() ?? new List<string>();
        }

        public string UserSearchFilter { get; set; }
        public IndexerOption IndexerOption { get; set; }
        public FolderDepth FolderDepth { get; set; }
        public IList<SortEntry> SortOrder { get; } = new List<SortEntry>();

        public string SaveToString() =>
            $"FileTypeFilter={string.Join(";", _fileTypeFilter)}&UserSearchFilter={UserSearchFilter}&FolderDepth={FolderDepth}&SortOrder={string.Join(";", SortOrder.Select(s => (s.AscendingOrder ? "+" : "-") + s.PropertyName))}";

        /// <summary>
        /// FolderDepth and IndexerOption are never read, so every query is shallow; any search
        /// filter is taken in the created-before form, where Windows accepts general AQS.
        /// </summary>
        internal IEnumerable<FileInfo> Apply(string folder)
        {
            // The one search filter that the code uses: "System.DateCreated:<date", the date in the current culture's short format.
            const string CreatedBefore = "System.DateCreated:<";
            DateTime createdBefore = string.IsNullOrEmpty(UserSearchFilter) ? DateTime.MaxValue : DateTime.Parse(UserSearchFilter.Substring(CreatedBefore.Length));
            var files = new DirectoryInfo(folder).GetFiles()
                .Where(f => (_fileTypeFilter.Count == 0 || _fileTypeFilter.Contains(f.Extension.ToLowerInvariant())) && f.CreationTime < createdBefore);
            IOrderedEnumerable<FileInfo> ordered = null;
            foreach (SortEntry entry in SortOrder)
            {
                // Any sort property other than System.ItemNameDisplay sorts by last write time
                // here, whatever property it names.
                Func<FileInfo, object> key = f => entry.PropertyName == "System.ItemNameDisplay" ? (object)f.Name : f.LastWriteTimeUtc;
                ordered = ordered == null
                    ? (entry.AscendingOrder ? files.OrderBy(key) : files.OrderByDescending(key))
                    : (entry.AscendingOrder ? ordered.ThenBy(key) : ordered.ThenByDescending(key));
            }
            return ordered ?? files;
        }
    }

    public sealed class StorageFileQueryResult
    {
        private readonly StorageFolder _folder;
        private readonly QueryOptions _options;

        internal StorageFileQueryResult(StorageFolder folder, QueryOptions options) { _folder = folder; _options = options; }

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync(uint startIndex, uint maxNumberOfItems) => AsyncOperation.Run<IReadOnlyList<StorageFile>>(() =>
            _options.Apply(_folder.Path).Skip((int)Math.Min(startIndex, int.MaxValue)).Take((int)Math.Min(maxNumberOfItems, int.MaxValue))
                .Select(f => new StorageFile(f.FullName)).ToList());

        public IAsyncOperation<uint> GetItemCountAsync() => AsyncOperation.Run(() => (uint)_options.Apply(_folder.Path).Count());
    }
}
