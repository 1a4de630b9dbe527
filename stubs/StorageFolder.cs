// Stand-in for WinRT's Windows.Storage.StorageFolder (non-Windows build only): a folder by its path.
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage;

internal sealed class StorageFolder
{
    internal StorageFolder(string path) => Path = path;

    public string Path { get; }

    // As on Windows, a missing folder fails the call.
    public static Task<StorageFolder> GetFolderFromPathAsync(string path) =>
        Directory.Exists(path)
            ? Task.FromResult(new StorageFolder(System.IO.Path.GetFullPath(path)))
            : Task.FromException<StorageFolder>(new FileNotFoundException("folder not found", path));
}
