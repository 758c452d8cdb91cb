/*
 * Draws a month calendar whose colours come from theme resource references. _month holds the first
 * day of the shown month and _selected the chosen date; the nav buttons and the SelectedDate
 * setter change them and call Rebuild, which clears the 6×7 grid and creates one button per day in
 * a Monday-first layout. Clicking a day stores it, rebuilds so the highlight moves, then raises
 * DatePicked. All day buttons share one chrome-free ControlTemplate cached in a static field.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SimpleStart.Widgets;

/// <summary>
/// <c>DatePicker</c> (and thus <c>Calendar</c>) hardcodes a white surface and black text in
/// its templates, so it can never be themed. This replaces it with a calendar drawn entirely
/// from theme brushes — it follows the active theme and re-renders live.
/// </summary>
public sealed class ThemedCalendar : UserControl
{
    /// <summary>
    /// Rebuild reads this day's DayOfWeek as the weekday of the month's first cell.
    /// </summary>
    private DateTime _month;          // first day of the displayed month
    private DateTime _selected;

    private readonly TextBlock _title;
    private readonly Grid _grid;

    private static ControlTemplate? _dayTemplateCache;

    public DateTime SelectedDate
    {
        get => _selected;
        set
        {
            // The time part is dropped so the equality test in DayButton matches grid dates; the
            // view jumps to that date's month.
            _selected = value.Date;
            _month = new DateTime(value.Year, value.Month, 1);
            Rebuild();
        }
    }

    /// <summary>
    /// Raised only by a day click, after the redraw; setting SelectedDate in code does not raise
    /// it.
    /// </summary>
    public event Action<DateTime>? DatePicked;

    public ThemedCalendar()
    {
        _selected = DateTime.Today;
        _month = new DateTime(_selected.Year, _selected.Month, 1);

        var root = new StackPanel { Width = 230 };

        // Month nav + title.
        var nav = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // AddMonths keeps _month on day 1, since every month has a first day.
        var prev = NavButton(0xE76B, () => { _month = _month.AddMonths(-1); Rebuild(); });   // chevron-left
        Grid.SetColumn(prev, 0);
        nav.Children.Add(prev);

        _title = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        Grid.SetColumn(_title, 1);
        nav.Children.Add(_title);

        var next = NavButton(0xE76C, () => { _month = _month.AddMonths(1); Rebuild(); });    // chevron-right
        Grid.SetColumn(next, 2);
        nav.Children.Add(next);
        root.Children.Add(nav);

        // Weekday header — Monday first, same order as the date grid below.
        var header = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, 0, 2) };
        var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        for (int i = 0; i < 7; i++)
        {
            // AbbreviatedDayNames starts at Sunday, so (1 + i) % 7 rotates it: i = 0 gives Monday,
            // i = 6 wraps to index 0, Sunday.
            var name = names[(1 + i) % 7];
            var dow = new TextBlock
            {
                Text = name.Length > 0 ? char.ToUpper(name[0]) + (name.Length > 1 ? name[1].ToString() : "") : "",
                FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2),
            };
            dow.SetResourceReference(TextBlock.ForegroundProperty, "Text.Tertiary");
            header.Children.Add(dow);
        }
        root.Children.Add(header);

        // Day grid (6 rows × 7).
        _grid = new Grid();
        for (int c = 0; c < 7; c++) _grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Six rows cover the worst case: a 31-day month starting on Sunday has offset 6 and ends
        // at index 36, row 5.
        for (int r = 0; r < 6; r++) _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        root.Children.Add(_grid);

        Content = root;
        Rebuild();
    }

    private Button NavButton(int glyph, Action onClick)
    {
        var b = new Button
        {
            Content = WidgetKit.Glyph(glyph), FontFamily = WidgetKit.IconFont, FontSize = 12,
            Width = 26, Height = 24, Style = (Style)Application.Current.FindResource("WidgetToolButton"),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    private void Rebuild()
    {
        _title.Text = _month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        // Every rebuild replaces all day buttons, so no cell carries over from the previous month.
        _grid.Children.Clear();

        // Converts Sunday-based DayOfWeek to a Monday-first column: Monday gives 0, Sunday gives
        // (0 - 1 + 7) % 7 = 6.
        int offset = ((int)_month.DayOfWeek - 1 + 7) % 7;   // first column = Monday
        int days = DateTime.DaysInMonth(_month.Year, _month.Month);

        for (int day = 1; day <= days; day++)
        {
            int index = offset + (day - 1);
            // Example: a month starting on Wednesday has offset 2, so day 10 lands at index 11,
            // row 1, column 4 (Friday).
            int row = index / 7, col = index % 7;
            var cell = DayButton(new DateTime(_month.Year, _month.Month, day));
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            _grid.Children.Add(cell);
        }
    }

    private Button DayButton(DateTime date)
    {
        bool isSelected = date.Date == _selected.Date;
        // Compared against the clock when the cell is built, so the today highlight moves only on
        // the next rebuild.
        bool isToday = date.Date == DateTime.Today;

        var inner = new Border
        {
            CornerRadius = new CornerRadius(6), Margin = new Thickness(1),
        };
        var text = new TextBlock
        {
            Text = date.Day.ToString(), FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        if (isSelected)
        {
            inner.SetResourceReference(Border.BackgroundProperty, "Accent");
            // Fixed white on the accent fill, unlike the other text colours, which follow theme
            // resources.
            text.Foreground = Brushes.White;
            text.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            // Set after Text.Primary so it overrides it: today shows in the accent colour unless
            // it is selected.
            if (isToday) text.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        }
        inner.Child = text;

        var btn = new Button
        {
            Content = inner, Cursor = System.Windows.Input.Cursors.Hand,
            Template = DayTemplate(),
        };
        // The date is already at midnight here; Rebuild runs before DatePicked so handlers see the
        // redrawn calendar.
        btn.Click += (_, _) => { _selected = date; Rebuild(); DatePicked?.Invoke(date); };
        return btn;
    }

    // Strip the default chrome so the inner border is the whole visual.
    private static ControlTemplate DayTemplate()
    {
        // Built once and shared by every day button of every instance, as it holds no per-button
        // state.
        if (_dayTemplateCache != null) return _dayTemplateCache;
        var t = new ControlTemplate(typeof(Button));
        var b = new FrameworkElementFactory(typeof(Border));
        // A transparent rather than absent background keeps the whole cell hit-testable, not just
        // the digits.
        b.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        b.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // The presenter shows the button's Content, the rounded inner Border built in DayButton.
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        b.AppendChild(cp);
        t.VisualTree = b;
        _dayTemplateCache = t;
        return t;
    }
}
