using System.IO;
using SimpleStart.Services;

namespace SimpleStart.Widgets.Packs;

/// <summary>
/// The widget packs in <c>%APPDATA%\SimpleStart\widget-packs</c>, shared by every profile. Scanned on
/// first use and again on <see cref="Reload"/>.
/// </summary>
public static class WidgetPackLoader
{
    private static List<IWidget>? _packs;

    private static string Dir => Path.Combine(Profiles.RootDir, "widget-packs");

    /// <summary>A catalog entry per valid manifest; manifests that do not parse are left out.</summary>
    public static IEnumerable<IWidget> Packs => _packs ??= Scan();

    /// <summary>Rescans the folder and makes the catalog compose its list again.</summary>
    public static void Reload()
    {
        _packs = Scan();
        WidgetCatalog.InvalidatePacks();
    }

    private static List<IWidget> Scan() =>
        WidgetPack.LoadFolder(Dir).Select(p => (IWidget)new PackWidgetDescriptor(p)).ToList();
}
