/*
 * Shows a month calendar widget whose events and event types come from a CalendarDoc loaded from
 * and saved to a JSON data path. The constructor builds the toolbar, weekday header, a 6×7 day
 * grid and a hidden overlay, then calls Render. Render rebuilds every day cell from _year and
 * _month, reading _doc each time. Clicking a day or an event card builds an edit form inside the
 * overlay. Saving or deleting changes _doc, calls Persist, redraws with Render and closes the
 * overlay. _dirty links Persist and SaveData, so a failed write is tried again when the host asks
 * the widget to save.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>Kalendervigget. Bruger følger Windows-sprog og uge-start; egne typer kan tilføjes i app-dialogen.</summary>
public sealed class CalendarWidget : WidgetBase
{
    /// <summary>
    /// Used both as this widget's WidgetId and as the key passed to WidgetKit.DataPath for the data
    /// file.
    /// </summary>
    public const string WidgetIdConst = "calendar";
    /// <summary>
    /// Read once when the class is first used; weekday names, week start, month names and date text
    /// all come from it, so a later culture change is not seen by this class.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Worked out again on each access from this widget's id and the "json" extension.
    /// </summary>
    private static string DataPath => WidgetKit.DataPath(WidgetIdConst, "json");
    public override string Title => SimpleStart.Services.Loc.Instance["Widget.Calendar.Name"];

    /// <summary>
    /// Loaded once in the constructor; every edit changes this object directly and then writes it
    /// out through Persist.
    /// </summary>
    private readonly CalendarDoc _doc;
    /// <summary>
    /// The month being shown, as DateTime gives it (month 1–12); only navigation, the year popup
    /// and the today button change it.
    /// </summary>
    private int _year, _month;
    /// <summary>
    /// The type preselected for the next new event; each successful Save updates it, and the dialog
    /// falls back if the type no longer exists.
    /// </summary>
    private string _lastTypeId = "reminder";
    /// <summary>
    /// Stays true only when the last write in Persist or SaveData threw, so SaveData knows to try
    /// again.
    /// </summary>
    private bool _dirty;

    private readonly TextBlock _monthLabel;
    private readonly Button _yearButton;
    private readonly Popup _yearPopup;
    private readonly UniformGrid _grid;
    private readonly Grid _overlay;
    private readonly Border _dialogHost;

    public CalendarWidget()
    {
        WidgetId = WidgetIdConst;
        // Must be loaded before the final Render call, which reads events and types from it.
        _doc = CalendarDoc.Load(DataPath);
        var now = DateTime.Today;
        _year = now.Year;
        _month = now.Month;

        // ---- toolbar: [{ MÅNED }]   [{ 2026  v }]  ⟳ ----
        var prev = GlyphButton(0xE76B, () => ShiftMonth(-1));
        var next = GlyphButton(0xE76C, () => ShiftMonth(1));
        _monthLabel = new TextBlock
        {
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
        };
        _monthLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        // Its content is not set here; Render fills in the year each time it runs.
        _yearButton = new Button
        {
            Style = (Style)Application.Current.FindResource("DialogButtonWidget"),
            Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0),
            // The widget's text font for the digits; the chevron falls back to the icon fonts.
            FontFamily = new FontFamily("Segoe UI Variable, Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets"),
        };
        // StaysOpen = false closes the popup on a click outside it; its child is rebuilt each time
        // in OpenYearPopup.
        _yearPopup = new Popup { PlacementTarget = _yearButton, Placement = PlacementMode.Bottom,
                                 StaysOpen = false, AllowsTransparency = true };
        _yearButton.Click += (_, _) => OpenYearPopup();

        // Jumps back to today's year and month without touching any events.
        var today = GlyphButton(0xE823, () => { _year = DateTime.Today.Year; _month = DateTime.Today.Month; Render(); });
        today.ToolTip = Loc.Instance["Cal.Today"];

        var navRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        navRow.Children.Add(prev); navRow.Children.Add(_monthLabel); navRow.Children.Add(next);

        var yrRow = new StackPanel { Orientation = Orientation.Horizontal,
                                     HorizontalAlignment = HorizontalAlignment.Right,
                                     VerticalAlignment = VerticalAlignment.Center };
        yrRow.Children.Add(_yearButton); yrRow.Children.Add(today);

        // Column 0 sizes to the month navigation, and the star column takes the rest so the
        // right-aligned year row sits against the right edge.
        var toolbar = new Grid { Margin = new Thickness(2, 0, 2, 6) };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(navRow, 0); Grid.SetColumn(yrRow, 1);
        toolbar.Children.Add(navRow); toolbar.Children.Add(yrRow);

        // ---- ugedage (ugens start efter systemindstilling) ----
        var head = new UniformGrid { Columns = 7, Margin = new Thickness(2, 0, 2, 2) };
        // DayOfWeek counts Sunday as 0, as does AbbreviatedDayNames, so (first + i) % 7 rotates
        // the names; with a Monday start (1), i = 0 gives index 1 and i = 6 wraps to Sunday (0),
        // which comes last.
        int first = (int)Culture.DateTimeFormat.FirstDayOfWeek;
        for (int i = 0; i < 7; i++)
        {
            string name = Culture.DateTimeFormat.AbbreviatedDayNames[(first + i) % 7];
            var h = new TextBlock
            {
                Text = Capitalize(name), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 1),
            };
            h.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            head.Children.Add(h);
        }

        // 42 cells always cover a month: the worst case is a 6-day offset plus 31 days, which
        // needs 37 cells.
        _grid = new UniformGrid { Columns = 7, Rows = 6, Margin = new Thickness(1) };

        // Rows are the toolbar, the weekday header (both sized to content) and the day grid, which
        // takes the remaining height.
        var host = new Grid();
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(toolbar, 0); Grid.SetRow(head, 1); Grid.SetRow(_grid, 2);
        host.Children.Add(toolbar); host.Children.Add(head); host.Children.Add(_grid);

        // ---- indbygget dialog-overlay (undgår at WidgetRenderer/Desktop får komponenten i tale) ----
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(136, 0, 0, 0)) };
        scrim.MouseLeftButtonDown += (_, _) => HideOverlay();

        _dialogHost = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 300, Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45, Color = Colors.Black },
        };
        _dialogHost.SetResourceReference(Border.BackgroundProperty, "Menu.Bg");
        _dialogHost.SetResourceReference(Border.BorderBrushProperty, "Menu.Border");

        // Collapsed until ShowOverlay. It is added after host in root, so it draws on top of the
        // calendar.
        _overlay = new Grid { Visibility = Visibility.Collapsed };
        _overlay.Children.Add(scrim);
        _overlay.Children.Add(_dialogHost);

        var root = new Grid();
        root.Children.Add(host);
        root.Children.Add(_overlay);
        Content = root;

        // The first render fills the month label, the year button and the grid.
        Render();
    }

    // ---------- kalender ----------
    private void ShiftMonth(int delta)
    {
        // Stepping from day 1 means AddMonths never has to clamp the day; for example January 2026
        // with -1 gives December 2025.
        var d = new DateTime(_year, _month, 1).AddMonths(delta);
        _year = d.Year; _month = d.Month;
        Render();
    }

    private void OpenYearPopup()
    {
        // Rebuilt on every open with 25 buttons from _year − 12 to _year + 12 (for 2026 that is
        // 2014 to 2038); the current year gets the accent background.
        var list = new StackPanel();
        for (int y = _year - 12; y <= _year + 12; y++)
        {
            // The for-loop variable is shared by every iteration, so each click handler captures
            // its own copy.
            int yy = y;
            var b = new Button
            {
                Content = yy.ToString(),
                Style = (Style)Application.Current.FindResource("DialogButtonWidget"),
                Height = 28, Margin = new Thickness(2),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            if (yy == _year) b.SetResourceReference(Control.BackgroundProperty, "Accent");
            // Picking a year keeps the current month, closes the popup and redraws.
            b.Click += (_, _) => { _year = yy; _yearPopup.IsOpen = false; Render(); };
            list.Children.Add(b);
        }
        var host = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(6), BorderThickness = new Thickness(1),
            MaxHeight = 240,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.4, Color = Colors.Black },
        };
        host.SetResourceReference(Border.BackgroundProperty, "Menu.Bg");
        host.SetResourceReference(Border.BorderBrushProperty, "Menu.Border");
        // With MaxHeight 240, the list of 25 buttons scrolls inside this ScrollViewer.
        host.Child = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _yearPopup.Child = host;
        _yearPopup.IsOpen = true;
    }

    private void Render()
    {
        // Called after every navigation and data change; the whole view is rebuilt from _year,
        // _month and _doc.
        var first = new DateTime(_year, _month, 1);
        _monthLabel.Text = Capitalize(first.ToString("MMMM", Culture));
        // The year text is followed by a glyph that comes from the icon fonts in the button's font
        // list.
        _yearButton.Content = $"{_year}  \uE70D";

        // Old cells and their handlers are thrown away, so no state survives between renders.
        _grid.Children.Clear();
        int weekStart = (int)Culture.DateTimeFormat.FirstDayOfWeek;
        // offset is the number of days from the week start back to the 1st. If the 1st is a
        // Wednesday (3) and weeks start on Monday (1), (3 − 1 + 7) % 7 = 2, so the grid starts two
        // days earlier. The + 7 keeps the result non-negative: a Sunday 1st (0) with a Monday
        // start gives 6.
        int offset = (((int)first.DayOfWeek - weekStart) + 7) % 7;
        var start = first.AddDays(-offset);
        var today = DateTime.Today;

        // Each cell is one day from start onward, so the leading and trailing cells show days of
        // the neighbouring months.
        for (int i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            bool inMonth = day.Month == _month && day.Year == _year;
            _grid.Children.Add(BuildDayCell(day, inMonth, day.Date == today.Date));
        }
    }

    private Border BuildDayCell(DateTime day, bool inMonth, bool isToday)
    {
        // Days outside the shown month are dimmed to 0.4 opacity; today gets a thicker accent
        // border.
        var cell = new Border
        {
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(2),
            BorderThickness = new Thickness(isToday ? 1.5 : 1),
            Padding = new Thickness(3),
            ClipToBounds = true,
            Opacity = inMonth ? 1 : 0.4,
        };
        cell.SetResourceReference(Border.BackgroundProperty, "Search.Bg");
        cell.SetResourceReference(Border.BorderBrushProperty, isToday ? "Accent" : "Panel.Border");

        var content = new Grid();
        var num = new TextBlock
        {
            Text = day.Day.ToString(), FontSize = 11.5,
            FontWeight = isToday ? FontWeights.Bold : FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 3, 0),
        };
        num.SetResourceReference(TextBlock.ForegroundProperty, isToday ? "Accent" : "Text.Secondary");

        // The 17-pixel top margin leaves room for the day number, which sits in the top-right
        // corner of the same Grid.
        var evStack = new StackPanel { Margin = new Thickness(0, 17, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        if (inMonth)
        {
            // The list is built once, so the count and Take use the same result; at most three
            // cards are shown, so 5 events give 3 cards and "+2".
            var events = _doc.EventsOn(day).ToList();
            foreach (var ev in events.Take(3)) evStack.Children.Add(BuildCard(ev, day));
            if (events.Count > 3)
            {
                var more = new TextBlock { Text = $"+{events.Count - 3}", FontSize = 9, Margin = new Thickness(3, 0, 0, 0) };
                more.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                evStack.Children.Add(more);
            }
        }
        // evStack is added before num, so the day number draws over any card that reaches up to
        // it.
        content.Children.Add(evStack);
        content.Children.Add(num);
        cell.Child = content;

        if (inMonth)
        {
            cell.Cursor = Cursors.Hand;
            // Only days inside the month react to clicks. A card marks its click as handled, so
            // this handler does not also open a new-event dialog.
            cell.MouseLeftButtonUp += (_, e) => { if (!e.Handled) OpenEventDialog(day, null); };
        }
        return cell;
    }

    private Border BuildCard(CalEvent ev, DateTime day)
    {
        // The event's TypeId may match no type; in that case a null colour is passed on, and
        // ForegroundFor treats null as "#888".
        var type = _doc.TypeById(ev.TypeId);
        var bg = WidgetKit.BrushFromHex(type?.Color);
        // Shows the time before the title when one is set, for example "09:30 Meeting".
        string text = string.IsNullOrEmpty(ev.Time) ? ev.Title : ev.Time + " " + ev.Title;

        var card = new Border
        {
            CornerRadius = new CornerRadius(4), Background = bg,
            Margin = new Thickness(0, 0, 0, 2), Padding = new Thickness(4, 1, 4, 1),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(text) ? " " : text,
                FontSize = 9.5, Foreground = ForegroundFor(type?.Color),
                TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            },
        };
        // Marking the event handled keeps the enclosing day cell from opening a second dialog;
        // this one edits the clicked event.
        card.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenEventDialog(day, ev); };
        return card;
    }

    // ---------- begivenhed-dialog ----------
    private void OpenEventDialog(DateTime date, CalEvent? existing)
    {
        // dlgDate is the date string that Save stores and dlgDateDt is the DateTime shown on the
        // button. An existing event keeps its stored Date string unless a new date is picked.
        string dlgDate = existing?.Date ?? date.ToString("yyyy-MM-dd");
        DateTime dlgDateDt = existing?.ParsedDate ?? date;
        string selType = existing?.TypeId ?? _lastTypeId;
        // An unknown type id falls back to the first defined type, or to "reminder" if there are
        // no types at all.
        if (_doc.TypeById(selType) == null) selType = _doc.Types.FirstOrDefault()?.Id ?? "reminder";

        var panel = new StackPanel { Width = 252 };

        panel.Children.Add(Heading(Loc.Instance[existing == null ? "Cal.NewEvent" : "Cal.EditEvent"]));

        var typesWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        var timeHost = new StackPanel { Orientation = Orientation.Horizontal };
        // RebuildTimes replaces these each time the type changes, and Save reads whichever boxes
        // are current.
        TextBox? startBox = null, endBox = null;
        // Given a placeholder value so the local functions and the creation callback, which read
        // it, can capture it before BuildNewTypePanel returns the real panel.
        Border newTypePanel = null!;

        panel.Children.Add(FieldLabel(Loc.Instance["Cal.Title"]));
        var titleBox = MakeBox(double.NaN, "");
        titleBox.Text = existing?.Title ?? "";
        panel.Children.Add(titleBox);

        panel.Children.Add(FieldLabel(Loc.Instance["Cal.Type"]));
        // When a new type is created it becomes the selected type, and the pills and time fields
        // are redrawn to match its HasTimeRange.
        newTypePanel = BuildNewTypePanel(id => { selType = id; RebuildTypes(); RebuildTimes(); });

        panel.Children.Add(typesWrap);
        panel.Children.Add(newTypePanel);

        panel.Children.Add(FieldLabel(Loc.Instance["Cal.Date"]));
        var dateBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("DialogButtonWidget"),
            Height = 30, HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = dlgDateDt.ToString("ddd d MMM yyyy", Culture),
        };
        var calPopup = new Popup { PlacementTarget = dateBtn, Placement = PlacementMode.Bottom,
                                   StaysOpen = false, AllowsTransparency = true };
        var calBorder = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12), BorderThickness = new Thickness(1),
        };
        calBorder.SetResourceReference(Border.BackgroundProperty, "Menu.Bg");
        calBorder.SetResourceReference(Border.BorderBrushProperty, "Menu.Border");
        // Opens on the dialog's current date; DatePicked, wired below, carries the user's choice
        // back.
        calBorder.Child = new ThemedCalendar { SelectedDate = dlgDateDt };
        calPopup.Child = calBorder;

        // The same button both opens and closes the date popup.
        dateBtn.Click += (_, _) => calPopup.IsOpen = !calPopup.IsOpen;
        ((ThemedCalendar)calBorder.Child).DatePicked += d =>
        {
            // The date is stored as yyyy-MM-dd whatever the culture, while the button shows the
            // culture's own format.
            dlgDate = d.ToString("yyyy-MM-dd");
            dlgDateDt = d;
            dateBtn.Content = d.ToString("ddd d MMM yyyy", Culture);
            calPopup.IsOpen = false;
        };

        panel.Children.Add(dateBtn);
        panel.Children.Add(calPopup);

        panel.Children.Add(FieldLabel(Loc.Instance["Cal.Time"]));
        panel.Children.Add(timeHost);

        // Recreates the start box, and adds the end box only when the selected type has
        // HasTimeRange; otherwise endBox is null and Save stores no end time. Both boxes go back
        // to the existing event's values on every rebuild.
        void RebuildTimes()
        {
            timeHost.Children.Clear();
            startBox = MakeBox(70, "HH:mm");
            startBox.Text = existing?.Time ?? "";
            timeHost.Children.Add(startBox);
            if (_doc.TypeById(selType)?.HasTimeRange == true)
            {
                var dash = new TextBlock { Text = "–", Margin = new Thickness(6, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center };
                dash.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                timeHost.Children.Add(dash);
                endBox = MakeBox(70, "HH:mm");
                endBox.Text = existing?.EndTime ?? "";
                timeHost.Children.Add(endBox);
            }
            else endBox = null;
        }

        // Draws one pill per type with the selected one highlighted, then the "+" pill, which
        // shows or hides the new-type panel.
        void RebuildTypes()
        {
            typesWrap.Children.Clear();
            foreach (var t in _doc.Types)
            {
                string id = t.Id;
                typesWrap.Children.Add(TypePill(t, selected: id == selType, () =>
                {
                    selType = id; RebuildTypes(); RebuildTimes();
                }));
            }
            typesWrap.Children.Add(AddTypePill(() =>
            {
                newTypePanel.Visibility = newTypePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }));
        }

        panel.Children.Add(FieldLabel(Loc.Instance["Cal.Description"]));
        var descBox = MakeBox(double.NaN, "");
        descBox.AcceptsReturn = true; descBox.TextWrapping = TextWrapping.Wrap;
        descBox.Height = 56; descBox.VerticalContentAlignment = VerticalAlignment.Top;
        descBox.Text = existing?.Description ?? "";
        panel.Children.Add(descBox);

        // Called only after every field exists, because both read selType and fill containers
        // already placed in the panel.
        RebuildTypes();
        RebuildTimes();

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal,
                                      HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        void Save()
        {
            // A title that is empty after trimming stops the save and moves focus to the title
            // box; nothing is written.
            string title = titleBox.Text.Trim();
            if (title.Length == 0) { titleBox.Focus(); return; }
            // An existing event is changed in place; only a new event is added to the list.
            var ev = existing ?? new CalEvent();
            ev.Title = title;
            ev.Description = descBox.Text.Trim();
            ev.TypeId = selType;
            ev.Date = dlgDate;
            // NormalizeTime turns text it cannot read into null, so an invalid time is stored as
            // no time.
            ev.Time = NormalizeTime(startBox?.Text);
            ev.EndTime = endBox != null ? NormalizeTime(endBox.Text) : null;
            if (existing == null) _doc.Events.Add(ev);
            // Remembered so the next new event starts with this type.
            _lastTypeId = selType;
            // Persist writes the file, Render redraws the grid from _doc, and HideOverlay closes
            // the dialog.
            Persist(); Render(); HideOverlay();
        }
        void Delete()
        {
            // The delete button exists only when an existing event is being edited, so existing is
            // not null here.
            _doc.Events.Remove(existing!);
            Persist(); Render(); HideOverlay();
        }
        if (existing != null)
        {
            var del = TimeUi.SecondaryButton(Loc.Instance["Cal.Delete"], Delete);
            del.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");
            btnRow.Children.Add(del);
        }
        // Cancel only hides the overlay; field edits are copied to the event only in Save. Types
        // created while the dialog was open stay saved, because they were already persisted.
        btnRow.Children.Add(TimeUi.SecondaryButton(Loc.Instance["Time.Cancel"], HideOverlay));
        btnRow.Children.Add(TimeUi.PrimaryButton(Loc.Instance["Time.Save"], Save));
        panel.Children.Add(btnRow);

        ShowOverlay(panel);
        // Focuses and selects the title so the user can start typing at once.
        titleBox.Focus(); titleBox.SelectAll();
    }

    /// Inline opretteskema for en ny begivenhedstype. onCreated(id) aktiverer den nye type.
    private Border BuildNewTypePanel(Action<string> onCreated)
    {
        // The form starts empty with the default colour; a swatch click changes color, and the Add
        // handler reads these values.
        var nameBox = MakeBox(double.NaN, "");
        var palette = new[] { "#E53935", "#EC407A", "#8E24AA", "#1E88E5", "#00ACC1", "#43A047", "#FB8C00", "#9E9E9E" };
        string color = "#1E88E5";
        var swatches = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        // Redraws all swatches, giving the chosen colour a 2-pixel border in the primary text
        // brush.
        void RebuildSwatches()
        {
            swatches.Children.Clear();
            foreach (string c in palette)
            {
                string h = c;
                var sw = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 0, 5, 0), Background = WidgetKit.BrushFromHex(h),
                    Cursor = Cursors.Hand, BorderThickness = new Thickness(h == color ? 2 : 0),
                };
                if (h == color) sw.SetResourceReference(Border.BorderBrushProperty, "Text.Primary");
                sw.MouseLeftButtonUp += (_, _) => { color = h; RebuildSwatches(); };
                swatches.Children.Add(sw);
            }
        }
        RebuildSwatches();

        var yearly = ThemedCheck(Loc.Instance["Cal.RepeatsYearly"]);
        var range = ThemedCheck(Loc.Instance["Cal.TimeRange"]);

        // Created with an empty action; the real Click handler is attached below, once the border
        // it collapses exists.
        var add = TimeUi.PrimaryButton(Loc.Instance["Cal.Add"], () => { });
        var host = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
        host.Children.Add(FieldLabel(Loc.Instance["Cal.TypeName"]));
        host.Children.Add(nameBox);
        host.Children.Add(swatches);
        host.Children.Add(yearly);
        host.Children.Add(range);
        host.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                                           HorizontalAlignment = HorizontalAlignment.Right,
                                           Margin = new Thickness(0, 4, 0, 0), Children = { add } });

        var border = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed, Child = host,
        };
        border.SetResourceReference(Border.BackgroundProperty, "Search.Bg");
        border.SetResourceReference(Border.BorderBrushProperty, "Panel.Border");

        add.Click += (_, _) =>
        {
            string name = nameBox.Text.Trim();
            if (name.Length == 0) { nameBox.Focus(); return; }
            // The id is "t" plus the first 8 hex digits of a new GUID, for example "t3f9a1c2b".
            string id = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _doc.Types.Add(new CalEventType
            {
                Id = id, Name = name, Color = color,
                RepeatsYearly = yearly.IsChecked == true, HasTimeRange = range.IsChecked == true,
            });
            // The type is saved at once, apart from the event dialog's own Save or Cancel.
            Persist();
            // The form is reset and hidden before onCreated selects the new type.
            nameBox.Text = ""; yearly.IsChecked = false; range.IsChecked = false;
            border.Visibility = Visibility.Collapsed;
            onCreated(id);
        };
        return border;
    }

    private void ShowOverlay(UIElement content)
    {
        // The height limit is the widget height minus 36, but never below 220: at a height of 300
        // it is 264, and at 200 or before layout (0) it is 220.
        _dialogHost.Child = new ScrollViewer
        {
            Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(220, ActualHeight - 36),
        };
        _overlay.Visibility = Visibility.Visible;
    }

    private void HideOverlay()
    {
        _overlay.Visibility = Visibility.Collapsed;
        // Dropping the child discards the form, so the next ShowOverlay starts with fresh content.
        _dialogHost.Child = null;
    }

    // ---------- UI helpers ----------
    private static TextBlock Heading(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        return t;
    }

    private static TextBlock FieldLabel(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 11, Margin = new Thickness(1, 6, 0, 2) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        return t;
    }

    /// width=double.NaN → fuld bredde (strækkes). Styret med temafarver.
    private static TextBox MakeBox(double width, string placeholder)
    {
        var t = new TextBox
        {
            FontSize = 12.5, Margin = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(4, 3, 4, 3),
            VerticalContentAlignment = VerticalAlignment.Center,
            Tag = placeholder, BorderThickness = new Thickness(1),
        };
        // A NaN width stretches the box to the full width; any other value fixes the width.
        if (!double.IsNaN(width)) t.Width = width; else t.HorizontalAlignment = HorizontalAlignment.Stretch;
        // A resource reference follows the resource, so the box's colours change when the theme's
        // brushes are swapped.
        t.SetResourceReference(Control.BackgroundProperty, "Search.Bg");
        t.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        t.SetResourceReference(Control.BorderBrushProperty, "Panel.Border");
        t.SetResourceReference(TextBoxBase.CaretBrushProperty, "Accent");
        return t;
    }

    private static CheckBox ThemedCheck(string label)
    {
        var c = new CheckBox
        {
            Content = label, Margin = new Thickness(0, 4, 0, 0), FontSize = 12,
        };
        c.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        return c;
    }

    private Button GlyphButton(int glyph, Action onClick)
    {
        // Every toolbar icon button shares the WidgetToolButton style and calls onClick on Click.
        var b = new Button { Content = WidgetKit.Glyph(glyph), Style = (Style)Application.Current.FindResource("WidgetToolButton") };
        b.Click += (_, _) => onClick();
        return b;
    }

    private Border TypePill(CalEventType t, bool selected, Action onClick)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(new Border
        {
            Width = 9, Height = 9, CornerRadius = new CornerRadius(5),
            Background = WidgetKit.BrushFromHex(t.Color), Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var name = new TextBlock { Text = t.Name, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        name.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        inner.Children.Add(name);

        var pill = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 3, 9, 3),
            Margin = new Thickness(0, 0, 5, 5), Child = inner, Cursor = Cursors.Hand,
            BorderThickness = new Thickness(selected ? 1.5 : 1),
        };
        pill.SetResourceReference(Border.BackgroundProperty, "Search.Bg");
        // The selected pill gets the accent border and a 1.5 width; the others use the panel
        // border.
        pill.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Panel.Border");
        pill.MouseLeftButtonUp += (_, _) => onClick();
        return pill;
    }

    private Border AddTypePill(Action onClick)
    {
        var pill = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(0, 0, 5, 5), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            Child = new TextBlock { Text = "+ " + Loc.Instance["Cal.NewType"], FontSize = 11.5 },
        };
        pill.SetResourceReference(Border.BackgroundProperty, "Search.Bg");
        pill.SetResourceReference(Border.BorderBrushProperty, "Panel.Border");
        ((TextBlock)pill.Child).SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        pill.MouseLeftButtonUp += (_, _) => onClick();
        return pill;
    }

    /// <summary>
    /// Upper-cases only the first character, using the widget culture, for example "januar" becomes
    /// "Januar"; null or empty text is returned unchanged.
    /// </summary>
    private static string Capitalize(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Culture) + s.Substring(1);

    private static System.Windows.Media.SolidColorBrush ForegroundFor(string? hex)
    {
        try
        {
            // Uses weighted luminance to pick dark or white text. A null colour becomes "#888"
            // (136,136,136), so luminance 136 gives white; a colour with every channel at 200
            // gives 200 > 150, so near-black text. A string that cannot be parsed throws and falls
            // to white.
            var c = (Color)ColorConverter.ConvertFromString(hex ?? "#888");
            double lum = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
            return lum > 150
                ? new System.Windows.Media.SolidColorBrush(Color.FromRgb(32, 32, 32))
                : System.Windows.Media.Brushes.White;
        }
        catch { return System.Windows.Media.Brushes.White; }
    }

    private static string? NormalizeTime(string? s)
    {
        // Accepts "h:m" forms such as "9:5", which becomes "09:05". "14" parses as a TimeSpan of
        // 14 days, fails the under-one-day check, and is then handled by the hour-only branch.
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts) && ts < TimeSpan.FromDays(1))
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}";
        // "14" → 14:00
        if (int.TryParse(s, out int h) && h >= 0 && h <= 23) return $"{h:00}:00";
        // Anything else, for example "25" or plain words, gives null.
        return null;
    }

    private void Persist()
    {
        // The dirty flag is set before the write, so if Save throws it stays true; the exception
        // is swallowed without any message.
        _dirty = true;
        try { _doc.Save(DataPath); _dirty = false; } catch { }
    }

    public override void SaveData()
    {
        // Does nothing unless an earlier write failed.
        if (!_dirty) return;
        try { _doc.Save(DataPath); _dirty = false; } catch { }
    }

    /// <summary>
    /// Redraws whenever the widget is shown, so today's highlight follows the current date; the
    /// month being shown does not change.
    /// </summary>
    public override void OnShown() => Render();
}
