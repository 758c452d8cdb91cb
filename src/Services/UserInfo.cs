using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace SimpleStart.Services;

/// <summary>
/// Resolves the display name and picture of the Windows account running
/// SpartanMenu — shown in the launcher's user card.
/// </summary>
public static class UserInfo
{
    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    private static extern byte GetUserNameExW(int nameFormat, StringBuilder? lpNameBuffer, ref uint nSize);

    /// <summary>Full name (falls back to the account name).</summary>
    public static string DisplayName { get; } = ResolveName();

    /// <summary>Account picture, or null when unavailable (UI shows initials).</summary>
    public static ImageSource? Avatar { get; } = ResolveAvatar();

    /// <summary>One or two letters from <see cref="DisplayName"/>.</summary>
    public static string Initials
    {
        get
        {
            // For example, "first last" gives "FL", "first" gives "F", and a blank name gives "?".
            var parts = DisplayName?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts == null || parts.Length == 0) return "?";
            return parts.Length >= 2
                ? $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant()
                : parts[0][0].ToString().ToUpperInvariant();
        }
    }

    private static string ResolveName()
    {
        try
        {
            uint size = 256;
            var sb = new StringBuilder((int)size);
            // A nonzero return means success; size is in and out. Failure or an empty result falls
            // back to Environment.UserName.
            if (GetUserNameExW(3, sb, ref size) != 0 && sb.Length > 0)
                return sb.ToString();
        }
        catch { }
        return Environment.UserName;
    }

    private static ImageSource? ResolveAvatar()
    {
        try
        {
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            if (sid == null) return null;
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\" + sid);
            if (key == null) return null;

            // Largest size first; the first value pointing at an existing file wins.
            foreach (var name in new[] { "Image1080", "Image448", "Image240", "Image192", "Image96", "Image64", "Image48", "Image40", "Image32" })
            {
                if (key.GetValue(name) is string path && File.Exists(path))
                    return LoadFrozen(path);
            }
        }
        catch { }
        return null;
    }

    private static ImageSource LoadFrozen(string path)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the file fully during EndInit, so the file is not held open afterward;
        // Freeze lets the image cross threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.DecodePixelWidth = 128; // downsampled so large avatars don't waste memory
        img.UriSource = new Uri(path);
        img.EndInit();
        img.Freeze();
        return img;
    }
}
