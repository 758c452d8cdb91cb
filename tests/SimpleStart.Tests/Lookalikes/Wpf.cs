// Minimal look-alikes of the few WPF types and of App that linked program files name, so they
// compile in this plain net10.0 project. They hold no logic of the program.
namespace System.Windows
{
    /// <summary>
    /// Shutdown is empty, so program code that quits the app returns normally here.
    /// </summary>
    public class Application
    {
        public static Application? Current { get; set; }
        public virtual void Shutdown() { }
    }

    public struct Int32Rect
    {
        /// <summary>
        /// Empty is just the default struct, with no fields behind it.
        /// </summary>
        public static Int32Rect Empty => default;
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
        public void Freeze() { }
    }

    public abstract class Brush
    {
        public void Freeze() { }
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { }
    }

    public static class Brushes
    {
        /// <summary>
        /// Gray is built from a default Color; the constructor ignores its argument.
        /// </summary>
        public static SolidColorBrush Gray { get; } = new(default);
    }

    public struct Color { }

    public static class ColorConverter
    {
        /// <summary>
        /// Any code path that parses a colour string throws here.
        /// </summary>
        public static object ConvertFromString(string value) => throw new NotSupportedException();
    }

    public sealed class PixelFormat { }

    public static class PixelFormats
    {
        public static PixelFormat Pbgra32 { get; } = new();
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }

    public class BitmapSource : ImageSource
    {
        /// <summary>
        /// Create throws, so code that builds a bitmap from pixels cannot succeed in this project.
        /// </summary>
        public static BitmapSource Create(int w, int h, double dpiX, double dpiY, PixelFormat format,
            object? palette, Array pixels, int stride) => throw new NotSupportedException();
    }

    /// <summary>
    /// The properties only store values, and BeginInit and EndInit do nothing, so no image is ever
    /// loaded.
    /// </summary>
    public sealed class BitmapImage : BitmapSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public int DecodePixelWidth { get; set; }
        public Uri? UriSource { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public sealed class BitmapSizeOptions
    {
        public static BitmapSizeOptions FromEmptyOptions() => new();
    }
}

namespace System.Windows.Interop
{
    public static class Imaging
    {
        /// <summary>
        /// Throws like BitmapSource.Create, so converting an icon handle fails here.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource CreateBitmapSourceFromHBitmap(IntPtr bitmap,
            IntPtr palette, Int32Rect sourceRect, System.Windows.Media.Imaging.BitmapSizeOptions sizeOptions)
            => throw new NotSupportedException();
    }
}

namespace SimpleStart
{
    /// <summary>
    /// Every member is empty: a call to quit, switch profile, open the catalog or notify has no
    /// effect in tests.
    /// </summary>
    public class App : System.Windows.Application
    {
        public void QuitForUpdate() { }
        public void OpenWidgetCatalog() { }
        public void SwitchProfile(string id) { }
        public void StartAppUpdate() { }
        public static void Notify(string title, string message, Action? onClick = null) { }
    }
}
