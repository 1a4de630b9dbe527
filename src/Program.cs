/*
 * Runs a Windows Cloud Files sync provider that a host process drives over standard input and
 * output, with one JSON object per line. Main reads each request and Handle dispatches it by its
 * op: register or connect a sync root, create, update or mark placeholders, or list or purge
 * cloud-only files. Each answer carries the request's seq, while unprompted events such as ready,
 * fetch and log carry an ev field instead. Fetches only happen once Connect has run: the platform
 * then calls OnFetchData, which records a Pending entry and asks the host for content, and the
 * host's fetched or fetchFailed line finishes it through Deliver or Fail. A watcher on attribute
 * changes runs ApplyPin to hydrate or dehydrate files whose pin state disagrees with their local
 * content.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalviRix;

internal static class Program
{
    // A hydration request waiting for the host to supply the file's content.
    private sealed record Pending(long ConnectionKey, long TransferKey, long RequestKey, long FileSize);

    /// <summary>
    /// Windows file attribute bits, tested against GetFileAttributesW results; pinned and unpinned
    /// are the two keep-on-device flags.
    /// </summary>
    private const uint ATTR_REPARSE_POINT = 0x400;
    private const uint ATTR_OFFLINE = 0x1000;
    private const uint ATTR_PINNED = 0x80000;
    private const uint ATTR_UNPINNED = 0x100000;
    private const uint ATTR_RECALL_ON_DATA_ACCESS = 0x400000;
    /// <summary>
    /// NTSTATUS codes that Transfer passes as the completion status of a data transfer.
    /// </summary>
    private const int STATUS_SUCCESS = 0;
    private const int STATUS_UNSUCCESSFUL = unchecked((int)0xC0000001);

    /// <summary>
    /// Makes each JSON line one unit, so events from platform callbacks and pin tasks never
    /// interleave on stdout.
    /// </summary>
    private static readonly object OutLock = new();
    /// <summary>
    /// Interlocked.Increment makes the first request 1, so a req of 0 never names a pending fetch.
    /// </summary>
    private static long _nextReq;
    /// <summary>
    /// Pending fetches keyed by req; Deliver, Fail and cancels all remove before acting, so only
    /// the first of them acts on a given request.
    /// </summary>
    private static readonly ConcurrentDictionary<long, Pending> Fetches = new();
    /// <summary>
    /// Maps a full path to the key it was last marked in sync with, so repeated marks can skip
    /// native calls; comparison ignores case like Windows paths.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Marked =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths with a pin job in flight: 0 means a job is running, 1 means it must run once more.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> PinWork =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Together with _connectedRoot this is the live connection; _connectedRoot being null means
    /// nothing is connected.
    /// </summary>
    private static long _connectionKey;
    private static string? _connectedRoot;
    private static FileSystemWatcher? _watcher;
    // The delegates must outlive the connection: a collected delegate would
    // still be called by the platform.
    private static Native.CfCallback? _fetchCallback;
    private static Native.CfCallback? _cancelCallback;
    /// <summary>
    /// Unmanaged callback table handed to CfConnectSyncRoot.
    /// </summary>
    private static IntPtr _table;

    public static int Main(string[] args)
    {
        // The uninstall switch skips the protocol entirely and never reads stdin.
        if (args.Length > 0 && args[0] == "--uninstall")
            return Uninstall();

        // UTF-8 without a byte-order mark, so the first line read or written starts directly with
        // JSON.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        // The ready event is written before any request is read; the SID is an empty string when
        // the user SID is unavailable.
        Emit(w =>
        {
            w.WriteString("ev", "ready");
            w.WriteNumber("pid", Environment.ProcessId);
            w.WriteString("sid", WindowsIdentity.GetCurrent().User?.Value ?? "");
        });

        string? line;
        // The loop ends when the host closes stdin; Disconnect then fails any fetch still waiting.
        while ((line = Console.In.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            long seq = 0;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var m = doc.RootElement;
                // seq is read before the op so a later error on the line can still be answered;
                // with no seq, or seq 0, the error only goes to the log.
                seq = m.TryGetProperty("seq", out var s) ? s.GetInt64() : 0;
                Handle(m.GetProperty("op").GetString() ?? "", seq, m);
            }
            catch (Exception ex)
            {
                if (seq != 0) Reply(seq, false, ex.Message);
                else Log("bad line: " + ex.Message);
            }
        }
        Disconnect();
        return 0;
    }

    private static void Handle(string op, long seq, JsonElement m)
    {
        switch (op)
        {
            // Exceptions thrown by any case reach Main's catch and become an ok false reply
            // carrying the message.
            case "register":
                Register(Str(m, "root"), Str(m, "id"), Str(m, "name"),
                         Str(m, "icon"), Str(m, "version"));
                Reply(seq, true);
                break;
            case "connect":
                Connect(Str(m, "root"));
                Reply(seq, true);
                break;
            // Each item is created on its own; failures are collected as the rel path plus an
            // eight-digit hex HRESULT, and ok is true only when none failed.
            case "create":
            {
                var root = Str(m, "root");
                var failed = new List<string>();
                foreach (var item in m.GetProperty("items").EnumerateArray())
                {
                    var rel = Str(item, "rel");
                    int hr = CreatePlaceholder(root, rel, Str(item, "id"),
                                               item.GetProperty("size").GetInt64(),
                                               item.GetProperty("mtimeMs").GetDouble());
                    if (hr != 0) failed.Add(rel + " 0x" + hr.ToString("X8"));
                }
                ReplyWith(seq, failed.Count == 0, w => WriteList(w, "failed", failed));
                break;
            }
            case "update":
            {
                int hr = UpdatePlaceholder(Str(m, "root"), Str(m, "rel"), Str(m, "id"),
                                           m.GetProperty("size").GetInt64(),
                                           m.GetProperty("mtimeMs").GetDouble());
                if (hr == 0) Reply(seq, true);
                else Reply(seq, false, "0x" + hr.ToString("X8"));
                break;
            }
            // In-sync items are marked before not-in-sync ones; ok is always true, since only
            // in-sync failures are reported, in the failed list.
            case "mark":
            {
                var root = Str(m, "root");
                var failed = new List<string>();
                foreach (var item in m.GetProperty("inSync").EnumerateArray())
                {
                    var rel = Str(item, "rel");
                    int hr = MarkInSync(root, rel, Str(item, "id"), Str(item, "key"));
                    if (hr != 0) failed.Add(rel + " 0x" + hr.ToString("X8"));
                }
                foreach (var item in m.GetProperty("notInSync").EnumerateArray())
                    MarkNotInSync(root, item.GetString() ?? "");
                ReplyWith(seq, true, w => WriteList(w, "failed", failed));
                break;
            }
            // An id is written as null when the file's identity could not be read.
            case "cloudOnly":
            {
                var found = CloudOnly(Str(m, "root"));
                ReplyWith(seq, true, w =>
                {
                    w.WriteStartArray("items");
                    foreach (var (rel, id) in found)
                    {
                        w.WriteStartObject();
                        w.WriteString("rel", rel);
                        if (id == null) w.WriteNull("id"); else w.WriteString("id", id);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                });
                break;
            }
            case "purge":
                ReplyWith(seq, true, w => w.WriteNumber("deleted", Purge(Str(m, "root"))));
                break;
            // Disconnecting first releases the watcher and the connection, and fails pending
            // fetches, before the root is unregistered.
            case "unregister":
                Disconnect();
                Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(Str(m, "id"));
                Reply(seq, true);
                break;
            // fetched and fetchFailed get no reply; they answer an earlier fetch event, identified
            // by req.
            case "fetched":
                Deliver(m.GetProperty("req").GetInt64(), Str(m, "temp"));
                break;
            case "fetchFailed":
                Fail(m.GetProperty("req").GetInt64());
                break;
            default:
                Reply(seq, false, "unknown op " + op);
                break;
        }
    }

    // ----- sync registration -----------------------------------------------

    private static void Register(string root, string id, string name,
                                string icon, string version)
    {
        // Uninstall finds its roots by this prefix followed by the user SID and a "!".
        if (!id.StartsWith("GartevexLibrary!", StringComparison.Ordinal))
            throw new ArgumentException("id must start with GartevexLibrary!");
        // The folder must exist before GetFolderFromPathAsync can return it.
        Directory.CreateDirectory(root);
        var folder = Windows.Storage.StorageFolder
            .GetFolderFromPathAsync(root).GetAwaiter().GetResult();
        // Full hydration with auto-dehydration allowed, full population, in-sync judged by last
        // write times, and pinning allowed; Context holds the id as UTF-8 bytes.
        Windows.Storage.Provider.StorageProviderSyncRootManager.Register(
            new Windows.Storage.Provider.StorageProviderSyncRootInfo
            {
                Id = id,
                Path = folder,
                DisplayNameResource = name,
                IconResource = icon,
                HydrationPolicy = Windows.Storage.Provider.StorageProviderHydrationPolicy.Full,
                HydrationPolicyModifier =
                    Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.AutoDehydrationAllowed,
                PopulationPolicy = Windows.Storage.Provider.StorageProviderPopulationPolicy.AlwaysFull,
                InSyncPolicy = Windows.Storage.Provider.StorageProviderInSyncPolicy.FileLastWriteTime
                    | Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryLastWriteTime,
                HardlinkPolicy = Windows.Storage.Provider.StorageProviderHardlinkPolicy.None,
                ShowSiblingsAsGroup = false,
                Version = version,
                AllowPinning = true,
                Context = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(
                    id, Windows.Security.Cryptography.BinaryStringEncoding.Utf8),
            });
    }

    private static unsafe void Connect(string root)
    {
        // Reconnecting to the same root, compared without case, changes nothing and keeps the
        // watcher.
        if (_connectedRoot != null &&
            string.Equals(_connectedRoot, root, StringComparison.OrdinalIgnoreCase))
            return;
        // Any other connection is torn down first, which also fails its pending fetches.
        Disconnect();

        // The delegates are stored in static fields before their function pointers are taken, so
        // the collector keeps them alive.
        _fetchCallback = OnFetchData;
        _cancelCallback = OnCancelFetch;
        // Three entries: fetch, cancel, and a NONE entry that ends the table.
        _table = Marshal.AllocHGlobal(sizeof(Native.CF_CALLBACK_REGISTRATION) * 3);
        var t = (Native.CF_CALLBACK_REGISTRATION*)_table;
        t[0] = new() { Type = Native.CF_CALLBACK_TYPE_FETCH_DATA,
                       Callback = Marshal.GetFunctionPointerForDelegate(_fetchCallback) };
        t[1] = new() { Type = Native.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA,
                       Callback = Marshal.GetFunctionPointerForDelegate(_cancelCallback) };
        t[2] = new() { Type = Native.CF_CALLBACK_TYPE_NONE, Callback = IntPtr.Zero };

        int hr = Native.CfConnectSyncRoot(root, t, IntPtr.Zero,
                                          Native.CF_CONNECT_FLAG_NONE, out _connectionKey);
        // Throwing before _connectedRoot is set leaves the program in the disconnected state.
        if (hr != 0)
            throw new InvalidOperationException("CfConnectSyncRoot 0x" + hr.ToString("X8"));
        _connectedRoot = root;

        _watcher = new FileSystemWatcher(root)
        {
            IncludeSubdirectories = true,
            // Attribute toggles are how "keep on this device" is expressed.
            NotifyFilter = NotifyFilters.Attributes,
            InternalBufferSize = 64 * 1024,
        };
        // Every attribute change may be a pin toggle, so each path changed is handed to
        // OnPinMaybeChanged.
        _watcher.Changed += (_, e) => OnPinMaybeChanged(e.FullPath);
        // A buffer overrun drops events; reconcile the whole root once instead.
        _watcher.Error += (_, _) => Task.Run(() => ReconcilePins(root));
        _watcher.EnableRaisingEvents = true;
        // A first full pass picks up pin changes made while no watcher was running.
        Task.Run(() => ReconcilePins(root));
    }

    /// <summary>
    /// Can run with nothing connected: a null watcher and a null _connectedRoot skip their steps.
    /// </summary>
    private static void Disconnect()
    {
        _watcher?.Dispose();
        _watcher = null;
        if (_connectedRoot != null)
        {
            Native.CfDisconnectSyncRoot(_connectionKey);
            _connectedRoot = null;
        }
        // The keys are copied first because Fail removes entries; each pending request is
        // completed with STATUS_UNSUCCESSFUL.
        foreach (var req in Fetches.Keys.ToArray()) Fail(req);
    }

    // ----- placeholders -----------------------------------------------------

    private static string Full(string root, string rel) =>
        Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Creates missing parent folders, then one placeholder inside the parent whose identity is the
    /// id as UTF-8 bytes; returns the call's HRESULT, or the item's own Result when the call itself
    /// succeeded.
    /// </summary>
    private static unsafe int CreatePlaceholder(string root, string rel, string id,
                                                long size, double mtimeMs)
    {
        var full = Full(root, rel);
        var parent = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(parent);

        var idBytes = Encoding.UTF8.GetBytes(id);
        // The unmanaged name is freed in finally, even when creation throws.
        var nameHandle = Marshal.StringToHGlobalUni(Path.GetFileName(full));
        try
        {
            fixed (byte* idPtr = idBytes)
            {
                // All four timestamps take the host's modification time; 0x80 is the normal file
                // attribute.
                long ft = Native.ToFileTime(mtimeMs);
                var info = new Native.CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = nameHandle,
                    // FileSize is the real length, not 0: with it 0 Explorer
                    // reports the file empty until first access.
                    FsMetadata = new Native.CF_FS_METADATA
                    {
                        BasicInfo = new Native.FILE_BASIC_INFO
                        {
                            CreationTime = ft, LastAccessTime = ft,
                            LastWriteTime = ft, ChangeTime = ft,
                            FileAttributes = 0x80,
                        },
                        FileSize = size,
                    },
                    FileIdentity = (IntPtr)idPtr,
                    FileIdentityLength = (uint)idBytes.Length,
                    Flags = Native.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC,
                };
                int hr = Native.CfCreatePlaceholders(parent, &info, 1,
                                                     Native.CF_CREATE_FLAG_NONE, out _);
                // The call can succeed while its single item fails, so the per-item Result is
                // checked too.
                return hr != 0 ? hr : info.Result;
            }
        }
        finally { Marshal.FreeHGlobal(nameHandle); }
    }

    /// <summary>
    /// Replaces size, times and identity, marks the file in sync and dehydrates it, so the next
    /// read fetches the new content; an open failure becomes the HRESULT of the last Win32 error.
    /// </summary>
    private static unsafe int UpdatePlaceholder(string root, string rel, string id,
                                                long size, double mtimeMs)
    {
        IntPtr handle = Native.OpenForCloudOps(Full(root, rel));
        if (handle == Native.INVALID_HANDLE_VALUE)
            return Marshal.GetHRForLastWin32Error();
        try
        {
            var idBytes = Encoding.UTF8.GetBytes(id);
            long ft = Native.ToFileTime(mtimeMs);
            var metadata = new Native.CF_FS_METADATA
            {
                BasicInfo = new Native.FILE_BASIC_INFO
                {
                    CreationTime = 0, LastAccessTime = ft,
                    LastWriteTime = ft, ChangeTime = ft, FileAttributes = 0,
                },
                FileSize = size,
            };
            fixed (byte* idPtr = idBytes)
            {
                return Native.CfUpdatePlaceholder(handle, &metadata, idPtr,
                    (uint)idBytes.Length, IntPtr.Zero, 0,
                    Native.CF_UPDATE_FLAG_MARK_IN_SYNC | Native.CF_UPDATE_FLAG_DEHYDRATE,
                    IntPtr.Zero, IntPtr.Zero);
            }
        }
        finally { Native.CloseHandle(handle); }
    }

    // A file already marked in sync under the same key is left alone.
    private static unsafe int MarkInSync(string root, string rel, string id, string key)
    {
        var full = Full(root, rel);
        // For example, marking a path twice with key k1 makes the second call return 0 without
        // opening the file; a new key does the full work.
        if (Marked.TryGetValue(full, out var prior) && prior == key) return 0;

        IntPtr handle = Native.OpenForCloudOps(full);
        if (handle == Native.INVALID_HANDLE_VALUE)
            return Marshal.GetHRForLastWin32Error();
        try
        {
            var idBytes = Encoding.UTF8.GetBytes(id);
            uint attrs = Native.GetFileAttributesW(full);
            // A file counts as a placeholder only when its attributes are readable, it is a
            // reparse point and the placeholder query succeeds; any other file is converted.
            bool isPlaceholder = attrs != Native.INVALID_FILE_ATTRIBUTES &&
                                 (attrs & ATTR_REPARSE_POINT) != 0 &&
                                 PlaceholderIdentity(handle, out _);
            int hr;
            fixed (byte* idPtr = idBytes)
            {
                // Conversion sets the identity and the in-sync state in one call.
                if (!isPlaceholder)
                    hr = Native.CfConvertToPlaceholder(handle, idPtr, (uint)idBytes.Length,
                        Native.CF_CONVERT_FLAG_MARK_IN_SYNC, IntPtr.Zero, IntPtr.Zero);
                else
                {
                    // current is null when the stored identity is empty or too long, which never
                    // equals id, so the identity is rewritten.
                    PlaceholderIdentity(handle, out var current);
                    // The identity is replaced only when it differs, so the later fetch callback
                    // receives the id the host now uses; a failed replace is not marked in sync.
                    hr = 0;
                    if (current != id)
                        hr = Native.CfUpdatePlaceholder(handle, null, idPtr,
                            (uint)idBytes.Length, IntPtr.Zero, 0,
                            Native.CF_UPDATE_FLAG_NONE, IntPtr.Zero, IntPtr.Zero);
                    if (hr == 0)
                        hr = Native.CfSetInSyncState(handle,
                            Native.CF_IN_SYNC_STATE_IN_SYNC, Native.CF_SET_IN_SYNC_FLAG_NONE,
                            IntPtr.Zero);
                }
            }
            // The key is recorded only on success, so a failed mark does the full work again next
            // time.
            if (hr == 0) Marked[full] = key;
            return hr;
        }
        finally { Native.CloseHandle(handle); }
    }

    private static void MarkNotInSync(string root, string rel)
    {
        var full = Full(root, rel);
        // The cache entry goes first, so a later mark with the same key is applied again even if
        // the open below fails.
        Marked.TryRemove(full, out _);
        IntPtr handle = Native.OpenForCloudOps(full);
        // A missing or unopenable file is ignored and nothing is reported.
        if (handle == Native.INVALID_HANDLE_VALUE) return;
        try
        {
            if (PlaceholderIdentity(handle, out _))
                Native.CfSetInSyncState(handle, Native.CF_IN_SYNC_STATE_NOT_IN_SYNC,
                    Native.CF_SET_IN_SYNC_FLAG_NONE, IntPtr.Zero);
        }
        finally { Native.CloseHandle(handle); }
    }

    /// <summary>
    /// Returns true when the handle is a placeholder; id stays null when the stored identity is
    /// empty or longer than 4096 bytes.
    /// </summary>
    private static unsafe bool PlaceholderIdentity(IntPtr handle, out string? id)
    {
        id = null;
        // Room for CF_PLACEHOLDER_BASIC_INFO plus up to 4096 bytes of identity.
        const int infoSize = 64;
        // 64 bytes hold the fixed part of the basic info, and the identity bytes follow it.
        byte* buffer = stackalloc byte[infoSize + 4096];
        if (Native.CfGetPlaceholderInfo(handle,
                Native.CF_PLACEHOLDER_INFO_BASIC, buffer, infoSize + 4096,
                out _) != 0) return false;
        // The identity length sits at this offset in the basic info, and the identity bytes start
        // right after it.
        uint idLength = *(uint*)(buffer + 0x18);
        if (idLength > 0 && idLength <= 4096)
            id = Encoding.UTF8.GetString(buffer + 0x1c, (int)idLength);
        return true;
    }

    // ----- offline listing and removal --------------------------------------

    private static bool IsCloudOnly(uint a) =>
        a != Native.INVALID_FILE_ATTRIBUTES &&
        (a & Native.FILE_ATTRIBUTE_DIRECTORY) == 0 &&
        (a & (ATTR_OFFLINE | ATTR_RECALL_ON_DATA_ACCESS)) != 0;

    /// <summary>
    /// Returns each cloud-only file with a path relative to root using '/' separators, so
    /// root\docs\a.txt becomes docs/a.txt.
    /// </summary>
    private static List<(string Rel, string? Id)> CloudOnly(string root)
    {
        var found = new List<(string, string?)>();
        foreach (var path in Walk(root))
        {
            if (!IsCloudOnly(Native.GetFileAttributesW(path))) continue;
            string? id = null;
            // A file that cannot be opened is still listed, with a null id.
            IntPtr handle = Native.OpenForCloudOps(path);
            if (handle != Native.INVALID_HANDLE_VALUE)
            {
                PlaceholderIdentity(handle, out id);
                Native.CloseHandle(handle);
            }
            found.Add((Path.GetRelativePath(root, path).Replace('\\', '/'), id));
        }
        return found;
    }

    /// <summary>
    /// Deletes only cloud-only files, leaving local content alone; a file whose deletion throws is
    /// skipped and not counted.
    /// </summary>
    private static int Purge(string root)
    {
        int deleted = 0;
        // The walk is materialised before deleting, so enumeration never runs over directories
        // that are changing.
        foreach (var path in Walk(root).ToList())
        {
            if (!IsCloudOnly(Native.GetFileAttributesW(path))) continue;
            try
            {
                // A read-only file would refuse to be deleted.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path); deleted++;
            }
            catch { }
        }
        return deleted;
    }

    /// <summary>
    /// A lazy depth-first walk using an explicit stack that yields files only; directories that
    /// cannot be listed and entries whose attributes cannot be read are skipped.
    /// </summary>
    private static IEnumerable<string> Walk(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IEnumerable<string> entries;
            // Access denied or a directory removed in the meantime skips just that directory.
            try { entries = Directory.EnumerateFileSystemEntries(dir); }
            catch { continue; }
            foreach (var path in entries)
            {
                uint a = Native.GetFileAttributesW(path);
                if (a == Native.INVALID_FILE_ATTRIBUTES) continue;
                if ((a & Native.FILE_ATTRIBUTE_DIRECTORY) != 0)
                {
                    // Never cross links into other trees.
                    if (new DirectoryInfo(path).LinkTarget == null) stack.Push(path);
                }
                else yield return path;
            }
        }
    }

    // ----- keep-on-device state ----------------------------------------------

    private static void OnPinMaybeChanged(string path)
    {
        // At most one pin job runs per path; an event arriving while it runs flags it to run once
        // more, as the attributes may have changed after the job read them.
        if (PinWork.AddOrUpdate(path, 0, (_, _) => 1) != 0) return;
        // AddOrUpdate returns 0 only when it adds the path; otherwise it sets 1 and the caller
        // returns. For example, event A adds 0 and starts the job; event B sets 1 during ApplyPin,
        // so removing (path, 0) fails, the loop resets to 0 and runs again, and the next removal
        // succeeds.
        Task.Run(() =>
        {
            try
            {
                // Resetting to 0 before reading the attributes means any event from then on forces
                // another pass.
                do { PinWork[path] = 0; ApplyPin(path); }
                while (!PinWork.TryRemove(KeyValuePair.Create(path, (byte)0)));
            }
            catch { PinWork.TryRemove(path, out _); throw; }
        });
    }

    /// <summary>
    /// Queues a pin job for every file under root; each job reads the attributes again itself.
    /// </summary>
    private static void ReconcilePins(string root)
    {
        foreach (var path in Walk(root)) OnPinMaybeChanged(path);
    }

    /// <summary>
    /// Reads the attributes afresh and ignores paths that are gone or are directories.
    /// </summary>
    private static void ApplyPin(string path)
    {
        uint a = Native.GetFileAttributesW(path);
        if (a == Native.INVALID_FILE_ATTRIBUTES || (a & Native.FILE_ATTRIBUTE_DIRECTORY) != 0)
            return;
        bool cloudOnly = IsCloudOnly(a);
        bool pinned = (a & ATTR_PINNED) != 0;
        bool unpinned = (a & ATTR_UNPINNED) != 0;
        // Act only where the pin state and the local content disagree.
        if (!((pinned && cloudOnly) || (unpinned && !cloudOnly))) return;

        IntPtr handle = Native.OpenForCloudOps(path);
        if (handle == Native.INVALID_HANDLE_VALUE) return;
        try
        {
            // Files that are not placeholders are left alone.
            if (!PlaceholderIdentity(handle, out _)) return;
            // Pinned but cloud-only hydrates, and unpinned but local dehydrates; offset 0 and
            // length -1 cover the whole file.
            int hr = pinned
                ? Native.CfHydratePlaceholder(handle, 0, -1,
                      Native.CF_HYDRATE_FLAG_NONE, IntPtr.Zero)
                : Native.CfDehydratePlaceholder(handle, 0, -1,
                      Native.CF_DEHYDRATE_FLAG_NONE, IntPtr.Zero);
            if (hr != 0)
                Log((pinned ? "keep " : "free ") + Path.GetFileName(path) + " 0x" + hr.ToString("X8"));
        }
        finally { Native.CloseHandle(handle); }
    }

    // ----- callbacks --------------------------------------------------------

    private static unsafe void OnFetchData(Native.CF_CALLBACK_INFO* info, void* parameters)
    {
        // Runs on a platform thread; each fetch gets a new req, and the identity bytes are decoded
        // as UTF-8, or left empty when their length is 0 or over 4096.
        long req = Interlocked.Increment(ref _nextReq);
        int idLength = (int)info->FileIdentityLength;
        string id = idLength > 0 && idLength <= 4096
            ? Encoding.UTF8.GetString((byte*)info->FileIdentity, idLength)
            : "";
        // Stored before the event is written, so a fetched reply that arrives at once still finds
        // the request.
        Fetches[req] = new Pending(info->ConnectionKey, info->TransferKey,
                                   info->RequestKey, info->FileSize);
        // Without an identity the host cannot be asked, so the transfer fails at once.
        if (id.Length == 0) { Fail(req); return; }
        // Emit runs synchronously, so info is still valid when FileSize is read.
        Emit(w =>
        {
            w.WriteString("ev", "fetch");
            w.WriteNumber("req", req);
            w.WriteString("id", id);
            w.WriteNumber("size", info->FileSize);
        });
    }

    // Cancels are matched on the TransferKey.
    private static unsafe void OnCancelFetch(Native.CF_CALLBACK_INFO* info, void* parameters)
    {
        // The matching entries are dropped without a transfer; a later fetched for them finds
        // nothing and only deletes the temp file.
        foreach (var (req, p) in Fetches)
            if (p.TransferKey == info->TransferKey) Fetches.TryRemove(req, out _);
    }

    // The fetched content arrives as a temp file written by the host. A wrong
    // length or a short read fails the transfer with STATUS_UNSUCCESSFUL.
    private static unsafe void Deliver(long req, string temp)
    {
        // An unknown or already finished req still has its temp file deleted.
        if (!Fetches.TryRemove(req, out var p)) { TryDelete(temp); return; }
        try
        {
            using var file = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A wrong length fails the whole range from offset 0.
            if (file.Length != p.FileSize)
            {
                Transfer(p, STATUS_UNSUCCESSFUL, null, 0, p.FileSize);
                Log("size mismatch for request " + req);
                return;
            }
            // Content goes in 1 MiB chunks: a 2621440-byte file is sent as 1048576 bytes at 0,
            // 1048576 at 1048576 and 524288 at 2097152.
            const int ChunkSize = 1 << 20;
            var chunk = new byte[ChunkSize];
            long sent = 0;
            while (sent < p.FileSize)
            {
                int want = (int)Math.Min(ChunkSize, p.FileSize - sent);
                int got = 0;
                // A read may return fewer bytes than asked; the loop fills the chunk and stops
                // early only at end of file.
                while (got < want)
                {
                    int n = file.Read(chunk, got, want - got);
                    if (n == 0) break;
                    got += n;
                }
                if (got != want)
                {
                    // A short read fails the remaining range, from sent to the end.
                    Transfer(p, STATUS_UNSUCCESSFUL, null, sent, p.FileSize - sent);
                    return;
                }
                // The array stays pinned while CfExecute reads from it.
                fixed (byte* buf = chunk)
                {
                    int hr = Transfer(p, STATUS_SUCCESS, buf, sent, want);
                    if (hr != 0) { Log("transfer 0x" + hr.ToString("X8")); return; }
                }
                sent += want;
            }
        }
        catch (Exception ex)
        {
            // Any exception fails the whole file from offset 0; the temp file is deleted in every
            // case.
            Transfer(p, STATUS_UNSUCCESSFUL, null, 0, p.FileSize);
            Log("deliver: " + ex.Message);
        }
        finally { TryDelete(temp); }
    }

    /// <summary>
    /// Does nothing when the request is already delivered, failed or cancelled.
    /// </summary>
    private static unsafe void Fail(long req)
    {
        if (Fetches.TryRemove(req, out var p))
            Transfer(p, STATUS_UNSUCCESSFUL, null, 0, p.FileSize);
    }

    /// <summary>
    /// Issues one TRANSFER_DATA operation for the range; the three keys from the original callback
    /// identify the request, and the HRESULT is returned.
    /// </summary>
    private static unsafe int Transfer(Pending p, int status, byte* buffer,
                                       long offset, long length)
    {
        var info = new Native.CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(Native.CF_OPERATION_INFO),
            Type = Native.CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = p.ConnectionKey,
            TransferKey = p.TransferKey,
            RequestKey = p.RequestKey,
        };
        var parameters = new Native.CF_OPERATION_PARAMETERS_TRANSFER
        {
            ParamSize = (uint)sizeof(Native.CF_OPERATION_PARAMETERS_TRANSFER),
            Flags = Native.CF_OPERATION_TRANSFER_DATA_FLAG_NONE,
            CompletionStatus = status,
            Buffer = (IntPtr)buffer,
            Offset = offset,
            Length = length,
        };
        return Native.CfExecute(&info, &parameters);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// For each sync root of the current user, purges its cloud-only files and then unregisters it;
    /// a failure skips that root, and the exit code is always 0.
    /// </summary>
    private static int Uninstall()
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
        foreach (var root in Windows.Storage.Provider.StorageProviderSyncRootManager
                                    .GetCurrentSyncRoots())
        {
            // Matching on the SID keeps roots of other users untouched.
            if (!root.Id.StartsWith("GartevexLibrary!" + sid + "!", StringComparison.Ordinal)) continue;
            try
            {
                var path = root.Path?.Path;
                if (path != null) Purge(path);
                Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(root.Id);
            }
            catch { }
        }
        return 0;
    }

    // ----- protocol ---------------------------------------------------------

    private static string Str(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Writes a named array of strings; an empty list still produces an empty array.
    /// </summary>
    private static void WriteList(Utf8JsonWriter w, string name, List<string> items)
    {
        w.WriteStartArray(name);
        foreach (var s in items) w.WriteStringValue(s);
        w.WriteEndArray();
    }

    /// <summary>
    /// The error field is written only when a message is given.
    /// </summary>
    private static void Reply(long seq, bool ok, string? error = null) =>
        ReplyWith(seq, ok, w => { if (error != null) w.WriteString("error", error); });

    /// <summary>
    /// seq and ok always come first, before any extra fields from more.
    /// </summary>
    private static void ReplyWith(long seq, bool ok, Action<Utf8JsonWriter> more) =>
        Emit(w => { w.WriteNumber("seq", seq); w.WriteBoolean("ok", ok); more(w); });

    private static void Log(string message) =>
        Emit(w =>
        {
            w.WriteString("ev", "log");
            w.WriteString("msg", message);
        });

    /// <summary>
    /// The writer is disposed, which flushes it, before the stream is read; the whole object is
    /// then written as one line and flushed so the host sees it at once.
    /// </summary>
    private static void Emit(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        var json = Encoding.UTF8.GetString(stream.ToArray());
        lock (OutLock) { Console.Out.WriteLine(json); Console.Out.Flush(); }
    }
}
