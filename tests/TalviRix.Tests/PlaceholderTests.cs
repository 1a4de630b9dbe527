namespace TalviRix.Tests;

public class PlaceholderTests
{
    [Fact]
    public void ConnectNeedsAnExistingRootFolder()
    {
        using var host = new Host();
        var (root, _) = host.Register();
        Assert.True(host.Request("connect", new { root }).Ok());
        Assert.False(host.Request("connect", new { root = Path.Combine(host.Dir, "missing") }).Ok());
    }

    [Fact]
    public void CreateMakesCloudOnlyPlaceholdersThatCloudOnlyListsAndRefusesExistingOnes()
    {
        using var host = new Host();
        var (root, _) = host.Register();
        host.Create(root, ("top.bin", "id-top", 1000), ("a/b.txt", "id-b", 5));
        foreach (var (rel, size) in new[] { ("top.bin", 1000L), ("a/b.txt", 5L) })
        {
            var file = new FileInfo(Path.Combine(root, rel));
            Assert.Equal(size, file.Length);
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000).UtcDateTime, file.LastWriteTimeUtc);
        }
        Assert.Equal(["a/b.txt id-b", "top.bin id-top"], host.CloudOnly(root));
        var again = host.Request("create", new { root, items = new[] { new { rel = "top.bin", id = "x", size = 1, mtimeMs = 0 } } });
        Assert.False(again.Ok());
        Assert.StartsWith("top.bin 0x", again.GetProperty("failed")[0].GetString());
    }

    [Fact]
    public void UpdateGivesThePlaceholderItsNewSizeAndIdAndFailsForAMissingFile()
    {
        using var host = new Host();
        var (root, _) = host.Register();
        host.Create(root, ("f.bin", "v1", 10));
        Assert.True(host.Request("update", new { root, rel = "f.bin", id = "v2", size = 20, mtimeMs = 1.6e12 }).Ok());
        Assert.Equal(["f.bin v2"], host.CloudOnly(root));
        Assert.Equal(20, new FileInfo(Path.Combine(root, "f.bin")).Length);
        var missing = host.Request("update", new { root, rel = "gone.bin", id = "v2", size = 20, mtimeMs = 1.6e12 });
        Assert.False(missing.Ok());
        Assert.Equal("0x80070002", missing.Str("error"));
    }

    [Fact]
    public void MarkConvertsPlainFilesInSyncAndSetsThemNotInSync()
    {
        using var host = new Host();
        var (root, _) = host.Register();
        var file = Path.Combine(root, "plain.txt");
        File.WriteAllText(file, "hello");
        var inSync = new[] { new { rel = "plain.txt", id = "id-p", key = "k1" }, new { rel = "gone.txt", id = "x", key = "k1" } };
        var marked = host.Request("mark", new { root, inSync, notInSync = Array.Empty<string>() });
        // The reply is ok while failed in-sync items are listed.
        Assert.True(marked.Ok());
        Assert.Equal("gone.txt 0x80070002", Assert.Single(marked.GetProperty("failed").EnumerateArray()).GetString());
        Assert.Equal(("1", "id-p", "hello"), (Host.Xattr(file, "user.insync"), Host.Xattr(file, "user.identity"), File.ReadAllText(file)));
        Assert.Empty(host.CloudOnly(root));
        Assert.True(host.Request("mark", new { root, inSync = Array.Empty<object>(), notInSync = new[] { "plain.txt" } }).Ok());
        Assert.Equal("0", Host.Xattr(file, "user.insync"));
    }

    [Fact]
    public void PurgeDeletesOnlyCloudOnlyFiles()
    {
        using var host = new Host();
        var (root, _) = host.Register();
        host.Create(root, ("a.bin", "a", 10), ("d/b.bin", "b", 10));
        File.WriteAllText(Path.Combine(root, "d", "local.txt"), "mine");
        Assert.Equal(2, host.Request("purge", new { root }).GetProperty("deleted").GetInt32());
        Assert.Equal([Path.Combine(root, "d", "local.txt")], Directory.GetFiles(root, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void UninstallPurgesAndUnregistersOnlyThisUsersRoots()
    {
        var otherSid = "S-1-22-1-" + (uint.Parse(Host.Sid[9..]) + 1);
        using var host = new Host();
        var (mine, myId) = host.Register();
        var (theirs, theirId) = host.Register("them", otherSid);
        host.Create(mine, ("a.bin", "a", 10));
        host.Create(theirs, ("b.bin", "b", 10));
        host.Exit();
        Assert.Equal(0, Host.Uninstall(host.Dir));
        Assert.False(File.Exists(Path.Combine(mine, "a.bin")));
        Assert.True(File.Exists(Path.Combine(theirs, "b.bin")));
        using var after = new Host(host.Dir);
        Assert.False(after.Request("unregister", new { id = myId }).Ok());
        Assert.True(after.Request("unregister", new { id = theirId }).Ok());
    }
}
