using Microsoft.Win32;

namespace SimpleStart.Services;

/// <summary>
/// Reads Windows Update status.
/// </summary>
public static class UpdateStatus
{
    private const string RebootRequiredKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

    /// <summary>True when Windows Update has staged a reboot that hasn't happened yet.
    /// Best-effort — false if the key is absent or the read fails.</summary>
    public static bool RebootPendingForUpdate()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real key instead of the redirected
            // WOW6432Node copy.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(RebootRequiredKey);
            // Only the key's existence matters; its values are not read.
            return key != null;
        }
        catch { return false; }
    }
}
