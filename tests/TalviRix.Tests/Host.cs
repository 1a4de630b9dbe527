using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalviRix.Tests;

// Starts the program as the desktop host does and speaks JSON lines with it. Each host has its own
// folder for roots and temp files, whose data/ subfolder is XDG_DATA_HOME (the sync root list).
internal sealed class Host : IDisposable
{
    public static readonly string Sid = "S-1-22-1-" + geteuid();
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    private readonly Process _process;
    private readonly List<JsonElement> _unread = new();
    private readonly Queue<JsonElement> _incoming = new();
    private long _seq;

    public Host(string? dir = null, string? timeoutMs = null)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory("talvirix-").FullName;
        _process = Process.Start(Start(Dir, timeoutMs))!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_incoming) { _incoming.Enqueue(JsonDocument.Parse(e.Data).RootElement.Clone()); Monitor.PulseAll(_incoming); }
        };
        _process.BeginOutputReadLine();
        Ready = Next(l => l.Str("ev") == "ready");
    }

    public string Dir { get; }
    public JsonElement Ready { get; }
    public int Pid => _process.Id;

    private static ProcessStartInfo Start(string dir, string? timeoutMs, string args = "")
    {
        var start = new ProcessStartInfo("dotnet", "TalviRix.dll " + args)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        if (timeoutMs != null) start.Environment["CLDAPI_TIMEOUT_MS"] = timeoutMs;
        return start;
    }

    public static int Uninstall(string dir)
    {
        using var process = Process.Start(Start(dir, null, "--uninstall"))!;
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(Patience));
        return process.ExitCode;
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public JsonElement Request(string op, object fields)
    {
        var m = JsonSerializer.SerializeToNode(fields)!.AsObject();
        long seq = ++_seq;
        m["seq"] = seq;
        m["op"] = op;
        Send(m.ToJsonString());
        return Next(l => l.TryGetProperty("seq", out var s) && s.GetInt64() == seq);
    }

    // The first line, read or still to come, that matches; lines read past stay for later calls.
    public JsonElement Next(Func<JsonElement, bool> match)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            int i = _unread.FindIndex(l => match(l));
            if (i >= 0) { var found = _unread[i]; _unread.RemoveAt(i); return found; }
            lock (_incoming)
            {
                while (_incoming.Count == 0)
                    if (deadline < DateTime.UtcNow || !Monitor.Wait(_incoming, deadline - DateTime.UtcNow))
                        throw new TimeoutException("no such line; unread: " + string.Join("\n", _unread));
                _unread.AddRange(_incoming);
                _incoming.Clear();
            }
        }
    }

    public JsonElement Log(string prefix) =>
        Next(l => l.Str("ev") == "log" && l.Str("msg").StartsWith(prefix, StringComparison.Ordinal));

    public bool Saw(string ev) => _unread.Any(l => l.Str("ev") == ev);

    // Registers a new root of this user under Dir and returns it with its id.
    public (string Root, string Id) Register(string name = "me", string? sid = null)
    {
        var root = Path.Combine(Dir, name);
        var id = "GartevexLibrary!" + (sid ?? Sid) + "!" + name;
        Assert.True(Request("register", new { root, id, name, icon = "", version = "1" }).Ok());
        return (root, id);
    }

    public void Create(string root, params (string Rel, string Id, long Size)[] items) =>
        Assert.True(Request("create", new
        {
            root,
            items = items.Select(i => new { rel = i.Rel, id = i.Id, size = i.Size, mtimeMs = 1.7e12 }),
        }).Ok());

    // A registered, connected root holding these cloud-only placeholders.
    public string Connected(params (string Rel, string Id, long Size)[] items)
    {
        var (root, _) = Register();
        Create(root, items);
        Assert.True(Request("connect", new { root }).Ok());
        return root;
    }

    // cloudOnly's items as "rel id", sorted.
    public List<string> CloudOnly(string root) =>
        Request("cloudOnly", new { root }).GetProperty("items").EnumerateArray()
            .Select(i => i.Str("rel") + " " + i.Str("id")).Order().ToList();

    public int Exit()
    {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit(Patience));
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) { _process.StandardInput.Close(); if (!_process.WaitForExit(Patience)) _process.Kill(); }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    public static string? Xattr(string path, string name)
    {
        var buffer = new byte[4096];
        long n = getxattr(path, name, buffer, buffer.Length);
        return n < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)n);
    }

    public static bool IsCloudOnly(string path) => (uint.Parse(Xattr(path, "user.attributes")!) & 0x1000) != 0;

    // Explorer's pin commands, through the stand-in stubs/attrib.
    public static void Attrib(params string[] args)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "attrib"))) dir = Path.GetDirectoryName(dir)!;
        using var process = Process.Start(Path.Combine(dir, "stubs", "attrib"), args);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition()) { Assert.True(DateTime.UtcNow < deadline, "timed out"); Thread.Sleep(20); }
    }

    [DllImport("libc")]
    private static extern uint geteuid();

    [DllImport("libc")]
    private static extern nint getxattr(string path, string name, byte[] value, nint size);
}

internal static class Lines
{
    public static string Str(this JsonElement l, string name) =>
        l.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    public static bool Ok(this JsonElement l) => l.GetProperty("ok").GetBoolean();
}
