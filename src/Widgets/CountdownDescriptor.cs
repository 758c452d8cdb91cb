using System.Windows;

namespace SimpleStart.Widgets;

/// <summary>
/// Descriptor for the countdown widget; several instances may be added.
/// </summary>
public sealed class CountdownDescriptor : IWidget
{
    /// <summary>
    /// Matches CountdownWidget.WidgetIdConst; the two strings must change together or the view and
    /// its descriptor disagree on identity.
    /// </summary>
    public string Id => "countdown";
    public string NameKey => "Widget.Countdown.Name";
    public string DescKey => "Widget.Countdown.Desc";
    public int GlyphCode => 0xE787;
    public Size DefaultSize => new(406, 313);
    /// <summary>
    /// Overrides the interface default of a single instance, so the countdown can be added more
    /// than once.
    /// </summary>
    public bool AllowMultiple => true;
    public WidgetBase CreateView() => new CountdownWidget();
}
