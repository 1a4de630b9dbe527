// Stand-in for WinRT's Windows.Security.Cryptography.CryptographicBuffer (non-Windows build only).
using System.Text;

namespace Windows.Security.Cryptography;

internal enum BinaryStringEncoding { Utf8 }

internal static class CryptographicBuffer
{
    public static byte[] ConvertStringToBinary(string value, BinaryStringEncoding encoding) =>
        Encoding.UTF8.GetBytes(value);
}
