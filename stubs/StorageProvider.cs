// Stand-in for WinRT's Windows.Storage.Provider sync root registration (non-Windows build only).
// Windows keeps the current user's sync roots; here they are lines "id<TAB>path" in a text file
// under LocalApplicationData (XDG_DATA_HOME), so another process, such as --uninstall, sees them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows.Storage.Provider;

internal enum StorageProviderHydrationPolicy { Full }

internal enum StorageProviderHydrationPolicyModifier { AutoDehydrationAllowed }

internal enum StorageProviderPopulationPolicy { AlwaysFull }

[Flags]
internal enum StorageProviderInSyncPolicy { FileLastWriteTime = 1, DirectoryLastWriteTime = 2 }

internal enum StorageProviderHardlinkPolicy { None }

internal sealed class StorageProviderSyncRootInfo
{
    public string Id { get; set; } = "";
    public StorageFolder? Path { get; set; }
    public string DisplayNameResource { get; set; } = "";
    public string IconResource { get; set; } = "";
    public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
    public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
    public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
    public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
    public StorageProviderHardlinkPolicy HardlinkPolicy { get; set; }
    public bool ShowSiblingsAsGroup { get; set; }
    public string Version { get; set; } = "";
    public bool AllowPinning { get; set; }
    public byte[]? Context { get; set; }
}

internal static class StorageProviderSyncRootManager
{
    private static string ListFile => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                  Environment.SpecialFolderOption.Create),
        "StorageProviderSyncRoots.txt");

    // Registering an id again replaces its entry.
    public static void Register(StorageProviderSyncRootInfo info) =>
        Save(GetCurrentSyncRoots().Where(r => r.Id != info.Id).Append(info));

    public static IReadOnlyList<StorageProviderSyncRootInfo> GetCurrentSyncRoots() =>
        !File.Exists(ListFile) ? new List<StorageProviderSyncRootInfo>() :
        File.ReadAllLines(ListFile).Select(l => l.Split('\t', 2)).Where(f => f.Length == 2)
            .Select(f => new StorageProviderSyncRootInfo { Id = f[0], Path = new StorageFolder(f[1]) })
            .ToList();

    public static void Unregister(string id)
    {
        var roots = GetCurrentSyncRoots();
        if (roots.All(r => r.Id != id))
            throw new InvalidOperationException("sync root " + id + " is not registered");
        Save(roots.Where(r => r.Id != id));
    }

    private static void Save(IEnumerable<StorageProviderSyncRootInfo> roots) =>
        File.WriteAllLines(ListFile, roots.Select(r => r.Id + "\t" + r.Path?.Path));
}
