namespace TalviRix.Tests;

public class HydrationTests
{
    private static long Fetch(Host host, string id)
    {
        var fetch = host.Next(l => l.Str("ev") == "fetch");
        Assert.Equal(id, fetch.Str("id"));
        return fetch.GetProperty("req").GetInt64();
    }

    private static string Temp(Host host, byte[] content)
    {
        var temp = Path.Combine(host.Dir, Guid.NewGuid() + ".tmp");
        File.WriteAllBytes(temp, content);
        return temp;
    }

    [Fact]
    public void KeepOnDeviceFetchesTheContentAndFreeUpSpaceDropsIt()
    {
        const int size = 2_621_440;
        using var host = new Host();
        var file = Path.Combine(host.Connected(("big.bin", "id-big", size)), "big.bin");
        Host.Attrib("+P", file);
        var fetch = host.Next(l => l.Str("ev") == "fetch");
        Assert.Equal(("id-big", size), (fetch.Str("id"), fetch.GetProperty("size").GetInt64()));
        var content = new byte[size];
        new Random(7).NextBytes(content);
        var temp = Temp(host, content);
        host.Send($"{{\"op\":\"fetched\",\"req\":{fetch.GetProperty("req")},\"temp\":\"{temp}\"}}");
        Host.WaitFor(() => !Host.IsCloudOnly(file));
        Assert.Equal(content, File.ReadAllBytes(file));
        Assert.False(File.Exists(temp));

        Host.Attrib("-P", "+U", file);
        Host.WaitFor(() => Host.IsCloudOnly(file));
        var left = File.ReadAllBytes(file);
        Assert.Equal(size, left.Length);
        Assert.True(left.All(b => b == 0));
    }

    [Fact]
    public void AWrongSizeAFailureOrNoIdFailsTheTransfer()
    {
        using var host = new Host();
        var root = host.Connected(("short.bin", "id-s", 5), ("failed.bin", "id-f", 5), ("noid.bin", "", 5));
        Host.Attrib("+P", Path.Combine(root, "short.bin"));
        long req = Fetch(host, "id-s");
        var temp = Temp(host, [1, 2, 3]);
        host.Send($"{{\"op\":\"fetched\",\"req\":{req},\"temp\":\"{temp}\"}}");
        host.Log("size mismatch for request " + req);
        host.Log("keep short.bin ");
        Host.WaitFor(() => !File.Exists(temp));

        Host.Attrib("+P", Path.Combine(root, "failed.bin"));
        host.Send($"{{\"op\":\"fetchFailed\",\"req\":{Fetch(host, "id-f")}}}");
        host.Log("keep failed.bin ");

        Host.Attrib("+P", Path.Combine(root, "noid.bin"));
        host.Log("keep noid.bin ");
        Assert.False(host.Saw("fetch"));
        Assert.All(Directory.GetFiles(root), f => Assert.True(Host.IsCloudOnly(f)));
    }

    [Fact]
    public void AnUnansweredFetchIsCancelledAndALateAnswerOnlyDeletesItsTempFile()
    {
        using var host = new Host(timeoutMs: "300");
        var file = Path.Combine(host.Connected(("slow.bin", "id-slow", 5)), "slow.bin");
        Host.Attrib("+P", file);
        long req = Fetch(host, "id-slow");
        host.Log("keep slow.bin ");
        var temp = Temp(host, [1, 2, 3, 4, 5]);
        host.Send($"{{\"op\":\"fetched\",\"req\":{req},\"temp\":\"{temp}\"}}");
        Host.WaitFor(() => !File.Exists(temp));
        Assert.True(Host.IsCloudOnly(file));
    }

    [Fact]
    public void ConnectFetchesFilesPinnedWhileNothingWatched()
    {
        using var host = new Host();
        var (root, _) = host.Register();
        host.Create(root, ("pre.bin", "id-pre", 3));
        Host.Attrib("+P", Path.Combine(root, "pre.bin"));
        Assert.True(host.Request("connect", new { root }).Ok());
        Fetch(host, "id-pre");
    }
}
