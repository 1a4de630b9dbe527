namespace TalviRix.Tests;

public class ProtocolTests
{
    [Fact]
    public void StartAnnouncesProcessAndUserAndEndsWithItsInput()
    {
        using var host = new Host();
        Assert.Equal(host.Pid, host.Ready.GetProperty("pid").GetInt32());
        Assert.Equal(Host.Sid, host.Ready.Str("sid"));
        Assert.Equal(0, host.Exit());
    }

    [Fact]
    public void RegisterMakesTheRootFolderAndRefusesAnIdWithoutTheLibraryPrefix()
    {
        using var host = new Host();
        var (root, _) = host.Register();
        Assert.True(Directory.Exists(root));
        var refused = host.Request("register",
            new { root, id = "Other!" + Host.Sid + "!me", name = "x", icon = "", version = "1" });
        Assert.False(refused.Ok());
        Assert.Equal("id must start with GartevexLibrary!", refused.Str("error"));
    }

    [Fact]
    public void UnregisterSucceedsOnlyForARegisteredId()
    {
        using var host = new Host();
        var (_, id) = host.Register();
        Assert.True(host.Request("unregister", new { id }).Ok());
        Assert.False(host.Request("unregister", new { id = id + "-never" }).Ok());
    }

    [Fact]
    public void ProtocolErrorsAreAnsweredOrLoggedAndTheLoopGoesOn()
    {
        using var host = new Host();
        var unknown = host.Request("bogus", new { });
        Assert.False(unknown.Ok());
        Assert.Equal("unknown op bogus", unknown.Str("error"));
        host.Send("not json");
        host.Log("bad line: ");
        // Without a seq a failure has nothing to answer to, so it is logged.
        host.Send("{\"op\":\"register\",\"root\":\"x\",\"id\":\"Other!me\"}");
        Assert.Equal("bad line: id must start with GartevexLibrary!", host.Log("bad line: ").Str("msg"));
        host.Register();
    }
}
