using System.Windows.Controls;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>
/// A calendar widget showing the themed month grid.
/// </summary>
public sealed class CalendarWidget : WidgetBase
{
    public CalendarWidget()
    {
        // The month grid needs no state or saved data, so the widget has nothing to load or store.
        ThemedCalendar cal = new();

        StackPanel root = new();
        root.Children.Add(cal);

        Content = root;
    }
}
