// Stand-in for System.Security.Principal.WindowsIdentity (non-Windows build only), whose framework
// version throws PlatformNotSupportedException here. The user is the effective Unix user, in the
// SID form Windows gives Unix users: S-1-22-1-<uid>.
using System.Runtime.InteropServices;

namespace System.Security.Principal;

internal sealed class SecurityIdentifier
{
    public SecurityIdentifier(string value) => Value = value;

    public string Value { get; }
}

internal sealed class WindowsIdentity
{
    private WindowsIdentity(SecurityIdentifier user) => User = user;

    public SecurityIdentifier? User { get; }

    public static WindowsIdentity GetCurrent() => new(new SecurityIdentifier("S-1-22-1-" + geteuid()));

    [DllImport("libc")]
    private static extern uint geteuid();
}
