/*
 * Protects the saved cloud session with the Windows user's credentials (DPAPI, current-user
 * scope), so another account on the computer can't read the tokens. DPAPI exists only on Windows;
 * elsewhere (the stand-in host of stubs/) the bytes are stored as they are, in the user's own
 * data folder.
 */
using System.Security.Cryptography;

namespace ZallaNor.ArcGISPro.Services;

internal static class WindowsCredentialProtection
{
    private static readonly byte[] Entropy = "ZallaNor.ArcGISPro.Session"u8.ToArray();

    public static byte[] Protect(byte[] data) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
        : data.ToArray();

    public static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser)
        : data.ToArray();
}
