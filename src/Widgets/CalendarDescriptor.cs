/*
 * Describes the calendar widget kind: a fixed id, localisation keys, glyph and 420×460 default
 * size, and a new CalendarWidget view on each CreateView call.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>
/// Descriptor for the month calendar widget.
/// </summary>
public sealed class CalendarDescriptor : IWidget
{
    public string Id => "calendar";
    public string NameKey => "Widget.Calendar.Name";
    public string DescKey => "Widget.Calendar.Desc";
    public int GlyphCode => 0xE8BF;
    public Size DefaultSize => new(420, 460);
    public WidgetBase CreateView() => new CalendarWidget();
}
