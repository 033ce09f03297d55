// Stand-in for PCLStorage (not served here): FileSystem.Current.LocalStorage is the app's data
// folder (LORRERA_DATA, else ~/.lorrera), and folders and files are real ones under it.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }
    public enum ExistenceCheckResult { NotFound, FileExists, FolderExists }
    public enum FileAccess { Read, ReadAndWrite }

    /// <summary>
    /// Only local storage and file lookup by path are here; PCLStorage's IFileSystem also offers
    /// RoamingStorage and GetFolderFromPathAsync.
    /// </summary>
    public interface IFileSystem
    {
        IFolder LocalStorage { get; }
        /// <summary>The file at path, or null when there is none.</summary>
        Task<IFile> GetFileFromPathAsync(string path);
    }

    /// <summary>
    /// Folders in this stub cannot open, list or delete subfolders and files; PCLStorage's IFolder
    /// also has GetFolderAsync, GetFilesAsync, GetFoldersAsync and DeleteAsync.
    /// </summary>
    public interface IFolder
    {
        string Name { get; }
        string Path { get; }
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
        /// <summary>Throws FileNotFoundException when there is no such file.</summary>
        Task<IFile> GetFileAsync(string name);
        Task<ExistenceCheckResult> CheckExistsAsync(string name);
    }

    /// <summary>
    /// Files here cannot be renamed or moved, and no method takes a CancellationToken; PCLStorage's
    /// IFile also has RenameAsync and MoveAsync and accepts optional cancellation tokens.
    /// </summary>
    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess);
        Task DeleteAsync();
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new LocalFileSystem();
    }

    public static class FileExtensions
    {
        public static async Task WriteAllTextAsync(this IFile file, string contents)
        {
            using (var stream = await file.OpenAsync(FileAccess.ReadAndWrite).ConfigureAwait(false))
            {
                stream.SetLength(0);
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    await writer.WriteAsync(contents ?? "").ConfigureAwait(false);
            }
        }

        public static async Task<string> ReadAllTextAsync(this IFile file)
        {
            using (var stream = await file.OpenAsync(FileAccess.Read).ConfigureAwait(false))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return await reader.ReadToEndAsync().ConfigureAwait(false);
        }
    }

    sealed class LocalFileSystem : IFileSystem
    {
        public IFolder LocalStorage
        {
            get
            {
                var data = Environment.GetEnvironmentVariable("LORRERA_DATA");
                if (string.IsNullOrEmpty(data))
                    data = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lorrera");
                Directory.CreateDirectory(data);
                return new LocalFolder(System.IO.Path.GetFullPath(data));
            }
        }

        public Task<IFile> GetFileFromPathAsync(string path) =>
            Task.FromResult<IFile>(!string.IsNullOrEmpty(path) && File.Exists(path) ? new LocalFile(System.IO.Path.GetFullPath(path)) : null);
    }

    sealed class LocalFolder : IFolder
    {
        public LocalFolder(string path) { Path = path; }
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        string Child(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == "..")
                throw new ArgumentException($"Invalid file or folder name '{name}'.", nameof(name));
            return System.IO.Path.Combine(Path, name);
        }

        /// <summary>The path to create under the option: "name (2).ext" etc. for GenerateUniqueName.</summary>
        string Target(string name, CreationCollisionOption option)
        {
            var path = Child(name);
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            switch (option)
            {
                case CreationCollisionOption.FailIfExists:
                    throw new IOException($"'{path}' already exists.");
                case CreationCollisionOption.GenerateUniqueName:
                    var stem = System.IO.Path.GetFileNameWithoutExtension(name);
                    var ext = System.IO.Path.GetExtension(name);
                    for (var n = 2; ; n++)
                    {
                        var candidate = Child($"{stem} ({n}){ext}");
                        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
                    }
                default:
                    return path;
            }
        }

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            var path = Target(desiredName, option);
            if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new LocalFolder(path));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            var path = Target(desiredName, option);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
                File.WriteAllBytes(path, new byte[0]);
            return Task.FromResult<IFile>(new LocalFile(path));
        }

        public Task<IFile> GetFileAsync(string name)
        {
            var path = Child(name);
            if (!File.Exists(path)) throw new FileNotFoundException($"File '{path}' not found.", path);
            return Task.FromResult<IFile>(new LocalFile(path));
        }

        public Task<ExistenceCheckResult> CheckExistsAsync(string name)
        {
            var path = Child(name);
            return Task.FromResult(File.Exists(path) ? ExistenceCheckResult.FileExists
                : Directory.Exists(path) ? ExistenceCheckResult.FolderExists
                : ExistenceCheckResult.NotFound);
        }
    }

    sealed class LocalFile : IFile
    {
        public LocalFile(string path) { Path = path; }
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public Task<Stream> OpenAsync(FileAccess fileAccess) =>
            Task.FromResult<Stream>(fileAccess == FileAccess.Read
                ? new FileStream(Path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read)
                : new FileStream(Path, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.None));

        public Task DeleteAsync()
        {
            if (!File.Exists(Path)) throw new FileNotFoundException($"File '{Path}' not found.", Path);
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }
}
