// Stand-in for Windows.Storage: the app's data folders and local settings, kept under the user's
// local application data in a folder named after the package, over System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using IOPath = System.IO.Path;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting, OpenIfExists }

    public enum StorageDeleteOption { PermanentDelete }

    public enum FileAccessMode { Read, ReadWrite }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        private readonly string _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Package.Current.Id.Name);

        private ApplicationData()
        {
            LocalSettings = new ApplicationDataContainer(Path.Combine(_root, "settings.json"));
        }

        public StorageFolder LocalCacheFolder
        {
            get { return new StorageFolder(Directory.CreateDirectory(Path.Combine(_root, "LocalCache")).FullName); }
        }

        public ApplicationDataContainer LocalSettings { get; }
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainer(string file)
        {
            Values = new ApplicationDataContainerSettings(file);
        }

        public ApplicationDataContainerSettings Values { get; }
    }

    /// <summary>
    /// Saved to its file on each change and read back on first use; values are kept as text.
    /// </summary>
    public sealed class ApplicationDataContainerSettings
    {
        private readonly string _file;
        private Dictionary<string, string> _values;

        public ApplicationDataContainerSettings(string file)
        {
            _file = file;
        }

        private Dictionary<string, string> Values
        {
            get
            {
                return _values ??= File.Exists(_file)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file))
                    : new Dictionary<string, string>();
            }
        }

        public bool ContainsKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public object this[string key]
        {
            // Gives back the stored string rather than a value of the type that was set, and a
            // missing key throws KeyNotFoundException, unlike Windows, which returns the typed
            // value or null.
            get { return Values[key]; }
            set { Values[key] = value.ToString(); Save(); }
        }

        public bool Remove(string key)
        {
            var removed = Values.Remove(key);
            Save();
            return removed;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(Values));
        }
    }

    public sealed class StorageFolder
    {
        public StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<StorageFolder> CreateFolderAsync(string name, CreationCollisionOption option)
        {
            // The collision option is ignored and an existing folder is always opened, unlike
            // Windows, where ReplaceExisting replaces it.
            return Task.FromResult(new StorageFolder(Directory.CreateDirectory(IOPath.Combine(Path, name)).FullName));
        }

        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            var path = IOPath.Combine(Path, name);
            var mode = option == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate;
            new FileStream(path, mode).Dispose();
            return Task.FromResult(new StorageFile(path));
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            var path = IOPath.Combine(Path, name);
            if (!File.Exists(path)) throw new FileNotFoundException("no such file", path);
            return Task.FromResult(new StorageFile(path));
        }

        public Task DeleteAsync(StorageDeleteOption option)
        {
            Directory.Delete(Path, true);
            return Task.CompletedTask;
        }
    }

    public sealed class StorageFile
    {
        public StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Name
        {
            get { return IOPath.GetFileName(Path); }
        }

        public string ContentType
        {
            get
            {
                // Only these three extensions are known in this stub; Windows reports the content
                // type for many more kinds of file.
                switch (IOPath.GetExtension(Path).ToLowerInvariant())
                {
                    case ".mp4": return "video/mp4";
                    case ".3gp": return "video/3gpp";
                    case ".png": return "image/png";
                    default: return "application/octet-stream";
                }
            }
        }

        public Task<BasicProperties> GetBasicPropertiesAsync()
        {
            return Task.FromResult(new BasicProperties((ulong)new FileInfo(Path).Length));
        }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode mode)
        {
            Stream stream = mode == FileAccessMode.Read
                ? File.OpenRead(Path)
                : new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            return Task.FromResult<IRandomAccessStream>(new RandomAccessStream(stream));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        public BasicProperties(ulong size)
        {
            Size = size;
        }

        public ulong Size { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class Buffer : IBuffer
    {
        public Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }

    public interface IRandomAccessStream : IDisposable
    {
    }

    internal sealed class RandomAccessStream : IRandomAccessStream
    {
        public RandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}
