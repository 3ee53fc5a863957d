// Stand-in for the Windows Runtime's Windows.Storage: the app's folders, files and settings are real
// folders and files under PRINTHELPER_APPDATA (default ~/.local/share/PrintHelper).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }
    public enum NameCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2 }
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
                    root = global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "PrintHelper");
                }
                return Directory.CreateDirectory(root).FullName;
            }
        }

        internal static string Folder(params string[] parts) =>
            Directory.CreateDirectory(global::System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray())).FullName;

        internal static string UniqueName(string folder, string name)
        {
            string baseName = global::System.IO.Path.GetFileNameWithoutExtension(name), ext = global::System.IO.Path.GetExtension(name);
            for (int i = 2; File.Exists(global::System.IO.Path.Combine(folder, name)) || Directory.Exists(global::System.IO.Path.Combine(folder, name)); i++)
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
        private static string FilePath => global::System.IO.Path.Combine(StandIn.Root, "LocalSettings.xml");

        public object this[string key]
        {
            get
            {
                using (var mutex = Lock())
                {
                    return Load().TryGetValue(key, out object value) ? value : null;
                }
            }
            set
            {
                using (var mutex = Lock())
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

        private static FileStream Lock()
        {
            string lockPath = FilePath + ".lock";
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(10);
                }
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
                    case CreationCollisionOption.FailIfExists: throw new IOException($"Cannot create a folder when that folder already exists: {path}");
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
                    case CreationCollisionOption.FailIfExists: throw new IOException($"Cannot create a file when that file already exists: {path}");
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

        public IAsyncAction DeleteAsync(StorageDeleteOption option) => AsyncAction.Run(() =>
        {
            if (!File.Exists(Path)) throw new FileNotFoundException("The system cannot find the file specified.", Path);
            File.Delete(Path);
        });

        public IAsyncAction RenameAsync(string desiredName, NameCollisionOption option) =>
            AsyncAction.Run(() => Path = MoveTo(global::System.IO.Path.GetDirectoryName(Path), desiredName, option, move: true));

        public IAsyncOperation<StorageFile> CopyAsync(IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) =>
            AsyncOperation.Run(() => new StorageFile(MoveTo(destinationFolder.Path, desiredNewName, option, move: false)));

        public IAsyncAction MoveAsync(IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) =>
            AsyncAction.Run(() => Path = MoveTo(destinationFolder.Path, desiredNewName, option, move: true));

        public IAsyncAction CopyAndReplaceAsync(IStorageFile fileToReplace) => AsyncAction.Run(() => File.Copy(Path, fileToReplace.Path, true));

        public IAsyncAction MoveAndReplaceAsync(IStorageFile fileToReplace) => AsyncAction.Run(() =>
        {
            File.Copy(Path, fileToReplace.Path, true);
            File.Delete(Path);
            Path = fileToReplace.Path;
        });

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync() => AsyncOperation.Run(() => new BasicProperties((ulong)new FileInfo(Path).Length));

        private string MoveTo(string folder, string name, NameCollisionOption option, bool move)
        {
            if (option == NameCollisionOption.GenerateUniqueName) name = StandIn.UniqueName(folder, name);
            string target = global::System.IO.Path.Combine(folder, name);
            if (File.Exists(target) && option == NameCollisionOption.FailIfExists) throw new IOException($"Cannot create a file when that file already exists: {target}");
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
    public enum CommonFileQuery { DefaultQuery = 0, OrderByName = 1, OrderByTitle = 2, OrderByMusicProperties = 3, OrderBySearchRank = 4, OrderByDate = 5 }
    public enum FolderDepth { Shallow = 0, Deep = 1 }
    public enum IndexerOption { UseIndexerWhenAvailable = 0, OnlyUseIndexer = 1, DoNotUseIndexer = 2 }

    public struct SortEntry
    {
        public string PropertyName;
        public bool AscendingOrder;
    }

    public sealed class QueryOptions
    {
        private readonly List<string> _fileTypeFilter;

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

        internal IEnumerable<FileInfo> Apply(string folder)
        {
            var files = new DirectoryInfo(folder).GetFiles("*", FolderDepth == FolderDepth.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => _fileTypeFilter.Count == 0 || _fileTypeFilter.Contains(f.Extension.ToLowerInvariant()));
            IOrderedEnumerable<FileInfo> ordered = null;
            foreach (SortEntry entry in SortOrder)
            {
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
