using System.Windows;

namespace SimpleStart.Widgets;

/// <summary>
/// A stateless descriptor for one widget type: its identity, localisation
/// keys and the factory that builds its view.
/// </summary>
public interface IWidget
{
    /// <summary>Stable id of the widget kind.</summary>
    string Id { get; }

    /// <summary>Localisation key for the display name.</summary>
    string NameKey { get; }

    /// <summary>Localisation key for the short description.</summary>
    string DescKey { get; }

    /// <summary>Icon glyph code shown for the widget.</summary>
    int GlyphCode { get; }

    /// <summary>Default size on a fresh drop.</summary>
    Size DefaultSize { get; }

    /// <summary>
    /// The smallest size the widget may be resized to.
    /// </summary>
    System.Windows.Size MinSize => WidgetKit.MinSize;

    /// <summary>Builds one fresh, independent widget view.</summary>
    WidgetBase CreateView();

    /// <summary>
    /// Whether more than one of this widget may be added.
    /// Defaults to a single instance.
    /// </summary>
    bool AllowMultiple => false;
}
