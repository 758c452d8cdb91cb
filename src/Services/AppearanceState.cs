using System;
using System.Windows;
using System.Windows.Media;

namespace SimpleStart.Services;

/// <summary>
/// Shared appearance state for all shell surfaces. Owns the noise texture
/// brush (frozen, shared across surfaces) and the global
/// background-texture visibility toggle. Changes to the toggle propagate via
/// INotifyPropertyChanged so every bound window updates immediately.
/// </summary>
public sealed class AppearanceState : System.ComponentModel.INotifyPropertyChanged
{
    public System.Windows.Media.ImageBrush TextureBrush { get; }

    private AppearanceState()
    {
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri("pack://application:,,,/Assets/noise.png");
        // OnLoad decodes the whole image at EndInit, so no stream is held afterwards.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.EndInit();
        var brush = new ImageBrush(bmp);
        brush.TileMode = TileMode.Tile;
        // Absolute units tile at 128×128 DIPs regardless of the surface size, instead of
        // stretching.
        brush.Viewport = new Rect(0, 0, 128, 128);
        brush.ViewportUnits = BrushMappingMode.Absolute;
        brush.Opacity = 0.675;
        TextureBrush = brush;
        // Freezing lets every window, on any thread, share the one brush.
        if (TextureBrush.CanFreeze) TextureBrush.Freeze();

        // The singleton never unsubscribes, so it lives as long as SettingsService's event.
        SettingsService.Instance.Changed += Refresh;
    }

    /// <summary>
    /// Built on first access, which also requires SettingsService.Instance to be ready then.
    /// </summary>
    public static AppearanceState Instance { get; } = new();

    public Visibility TextureVisibility =>
        SettingsService.Instance.Current.ShowBackgroundTexture
            ? Visibility.Visible
            : Visibility.Collapsed;

    private void Refresh()
    {
        Notify(nameof(TextureVisibility));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string p) => PropertyChanged?.Invoke(this, new(p));
}
