/*
 * Shows a live countdown to a chosen date and time under an editable title, switching between a
 * view stack and an edit row. Opening the edit row stops the one-second timer and fills the date
 * button, calendar popup and hour and minute boxes from the current target. Apply parses and
 * clamps those fields into the target, returns to the view and saves. LoadState restores target
 * and title from one delimited string that Save writes back. OnShown and OnHidden start and stop
 * ticking, which runs only while the tile is visible and not being edited.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>
/// A centred countdown with an editable name above it. The target date is
/// picked on a themed calendar popup and the time is typed in hours and
/// minutes.
/// </summary>
public sealed class CountdownWidget : WidgetBase
{
    /// <summary>
    /// Assigned to WidgetId in the constructor.
    /// </summary>
    public const string WidgetIdConst = "countdown";

    private readonly TextBox _label;
    private readonly TextBlock _display;
    private readonly TextBlock _targetText;
    private readonly StackPanel _editRow;
    private readonly StackPanel _viewStack;
    private readonly Button _dateButton;
    private readonly ThemedCalendar _cal;
    private readonly Popup _calPopup;
    private readonly TextBox _hourBox;
    private readonly TextBox _minBox;

    /// <summary>
    /// Date picked in the calendar but not yet applied; Apply joins it with the typed hour and
    /// minute.
    /// </summary>
    private DateTime _selectedDate;
    /// <summary>
    /// Null whenever ticking is stopped; StartTick relies on that null to avoid making a second
    /// timer.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// Set by OnShown and cleared by OnHidden; ShowEdit(false) restarts ticking only while this is
    /// true.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Committed title that gets saved; the label may hold different text while the user is still
    /// typing.
    /// </summary>
    private string _title = Loc.Instance["Widget.Countdown.Name"];
    /// <summary>
    /// Null until a countdown is applied or loaded; while null the display shows a dash and the
    /// edit row is opened.
    /// </summary>
    private DateTime? _target;

    /// <summary>
    /// Always the localised widget name, not the user's _title.
    /// </summary>
    public override string Title => Loc.Instance["Widget.Countdown.Name"];

    public CountdownWidget()
    {
        WidgetId = WidgetIdConst;

        _label = new TextBox
        {
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        _label.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        _label.SetResourceReference(TextBoxBase.CaretBrushProperty, "Accent");
        // Losing focus commits the title, so edits are kept without pressing Enter.
        _label.LostFocus += (_, _) => CommitTitle();
        // Enter commits, moves focus off the box and marks the key handled.
        _label.KeyDown += (_, e) => { if (e.Key == Key.Enter) { CommitTitle(); ClearTitleFocus(); e.Handled = true; } };

        _display = new TextBlock
        {
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _display.SetResourceReference(TextBlock.ForegroundProperty, "Accent");

        _targetText = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        };
        _targetText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");

        _selectedDate = DateTime.Today;

        _dateButton = new Button
        {
            Style = (Style)Application.Current.FindResource("DialogButtonWidget"),
            Height = 30,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // The lambda reads _calPopup when clicked, and the field is assigned further down the
        // constructor, before any click can happen.
        _dateButton.Click += (_, _) => _calPopup.IsOpen = !_calPopup.IsOpen;

        _cal = new ThemedCalendar { SelectedDate = _selectedDate };
        // Picking a date changes only _selectedDate and the button text; the target changes only
        // on Apply.
        _cal.DatePicked += d =>
        {
            _selectedDate = d;
            UpdateDateButton();
            _calPopup.IsOpen = false;
        };

        Border calBorder = new()
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 3, Opacity = 0.4,
                Color = System.Windows.Media.Colors.Black,
            },
            Child = _cal,
        };
        calBorder.SetResourceReference(Border.BackgroundProperty, "Menu.Bg");
        calBorder.SetResourceReference(Border.BorderBrushProperty, "Menu.Border");

        // StaysOpen false closes the popup on an outside click; AllowsTransparency lets the
        // rounded corners and drop shadow show.
        _calPopup = new Popup
        {
            PlacementTarget = _dateButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = calBorder,
        };

        _hourBox = MakeBox(40, "HH");
        _hourBox.TextAlignment = TextAlignment.Center;
        _minBox = MakeBox(40, "mm");
        _minBox.TextAlignment = TextAlignment.Center;
        TextBlock sep = new()
        {
            Text = ":", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 4), FontSize = 14,
        };
        sep.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        StackPanel timeRow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        TextBlock atLabel = new()
        {
            Text = Loc.Instance["Time.At"], VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 4),
        };
        atLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        timeRow.Children.Add(atLabel);
        timeRow.Children.Add(_hourBox);
        timeRow.Children.Add(sep);
        timeRow.Children.Add(_minBox);

        Button saveBtn = TimeUi.PrimaryButton(Loc.Instance["Time.Save"], Apply);
        Button cancelBtn = TimeUi.SecondaryButton(Loc.Instance["Time.Cancel"], () =>
        {
            // Ignored while there is no target, so a new countdown cannot leave the edit row
            // without one being saved.
            if (_target is not null) ShowEdit(false);
        });

        StackPanel btnRow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        btnRow.Children.Add(saveBtn);
        btnRow.Children.Add(cancelBtn);

        _editRow = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
        _editRow.Children.Add(_dateButton);
        // A Popup in a panel takes no layout space; it appears below _dateButton through
        // PlacementTarget.
        _editRow.Children.Add(_calPopup);
        _editRow.Children.Add(timeRow);
        _editRow.Children.Add(btnRow);

        _viewStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _viewStack.Children.Add(_display);
        _viewStack.Children.Add(_targetText);

        Button editBtn = TimeUi.SecondaryButton(Loc.Instance["Time.EditDate"], () => ShowEdit(true));
        editBtn.HorizontalAlignment = HorizontalAlignment.Center;
        editBtn.Margin = new Thickness(0, 10, 0, 0);
        _viewStack.Children.Add(editBtn);

        // _viewStack and _editRow both sit under the title; ShowEdit collapses one and shows the
        // other.
        StackPanel outer = new() { VerticalAlignment = VerticalAlignment.Center };
        outer.Children.Add(_label);
        outer.Children.Add(_viewStack);
        outer.Children.Add(_editRow);

        Content = outer;
    }

    private void CommitTitle()
    {
        // Blank or whitespace-only input falls back to the localised name; other text is trimmed
        // at both ends.
        _title = string.IsNullOrWhiteSpace(_label.Text) ? Loc.Instance["Widget.Countdown.Name"] : _label.Text.Trim();
        _label.Text = _title;
        Save();
    }

    /// <summary>
    /// Asks for focus on the widget itself so the title box loses it.
    /// </summary>
    private void ClearTitleFocus() => Focus();

    private TextBox MakeBox(double width, string placeholder)
    {
        TextBox box = new()
        {
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Tag = placeholder,
        };
        // A NaN width leaves the box to size itself.
        if (!double.IsNaN(width)) box.Width = width;
        box.SetResourceReference(Control.BackgroundProperty, "Search.Bg");
        box.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        box.SetResourceReference(Control.BorderBrushProperty, "Panel.Border");
        return box;
    }

    private void ShowEdit(bool editing)
    {
        _editRow.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        _viewStack.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        if (editing)
        {
            StopTick();
            // Without a target this defaults to the start of the next hour: at 14:37 the fields
            // show today and 15:00, and at 23:20 AddHours(24) gives tomorrow at 00:00.
            DateTime d = _target ?? DateTime.Now.Date.AddHours(DateTime.Now.Hour + 1);
            _selectedDate = d.Date;
            _cal.SelectedDate = d.Date;
            UpdateDateButton();
            _hourBox.Text = d.Hour.ToString("00");
            _minBox.Text = d.Minute.ToString("00");
        }
        // Leaving the edit row, by Save or Cancel, restarts the ticking that opening it stopped. The
        // timer only runs while the tile is shown; OnShown starts it later otherwise.
        else if (_visible && _target is not null) StartTick();
    }

    private void UpdateDateButton()
    {
        // Abbreviated day and month names follow the current culture.
        _dateButton.Content = _selectedDate.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture);
    }

    private void Apply()
    {
        DateTime date = _selectedDate;
        // Text that fails to parse leaves 0, so an empty box means hour or minute 0; the clamps
        // then turn 25 into 23 and -5 into 0.
        _ = int.TryParse(_hourBox.Text, out int h);
        _ = int.TryParse(_minBox.Text, out int m);
        h = Math.Clamp(h, 0, 23);
        m = Math.Clamp(m, 0, 59);
        // Only the date part of _selectedDate is used, so any time it carries is dropped before
        // the typed hour and minute are added.
        _target = date.Date.AddHours(h).AddMinutes(m);
        ShowEdit(false);
        UpdateDisplay();
        Save();
    }

    private void UpdateDisplay()
    {
        // Skipped while the box has focus so the once-a-second tick does not overwrite a title
        // being typed.
        if (!_label.IsFocused)
        {
            _label.Text = string.IsNullOrWhiteSpace(_title) ? Loc.Instance["Widget.Countdown.Name"] : _title;
        }
        if (_target is { } t)
        {
            // For a past target the span is negative; FormatCountdown decides how that is shown.
            _display.Text = TimeUi.FormatCountdown(t - DateTime.Now);
            _targetText.Text = t.ToString("ddd d MMM yyyy, HH:mm", CultureInfo.CurrentCulture);
        }
        else
        {
            _display.Text = "—";
            _targetText.Text = Loc.Instance["Time.NoDate"];
        }
    }

    private void StartTick()
    {
        // Repeated calls are harmless; at most one timer is created until StopTick clears it.
        if (_timer is not null) return;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => UpdateDisplay();
        _timer.Start();
    }

    private void StopTick()
    {
        _timer?.Stop();
        // Clearing the reference lets the next StartTick build a fresh timer.
        _timer = null;
    }

    public override void OnShown()
    {
        _visible = true;
        UpdateDisplay();
        // Ticking starts only with a target and a closed edit row, since opening the editor pauses
        // the countdown.
        if (_target is not null && _editRow.Visibility != Visibility.Visible) StartTick();
        // With no target the edit row opens straight away.
        if (_target is null) ShowEdit(true);
    }

    public override void OnHidden()
    {
        _visible = false;
        StopTick();
    }

    /// <summary>
    /// ASCII unit-separator control character that joins target and title in the stored string.
    /// </summary>
    private const char Sep = '\u001F';

    private void Save()
    {
        // The round-trip "o" format keeps the full value for LoadState's RoundtripKind parse; no
        // target stores an empty first part.
        string t = _target?.ToString("o", CultureInfo.InvariantCulture) ?? "";
        StoreInstanceData?.Invoke($"{t}{Sep}{_title}");
    }

    public override void SaveData()
    {
        // A title still being typed is taken too, since focus stays in the box when the user
        // clicks another window.
        if (_label.IsFocused) CommitTitle(); else Save();
    }

    public override void LoadState()
    {
        string? data = LoadInstanceData?.Invoke();
        if (!string.IsNullOrEmpty(data))
        {
            // Split always returns at least one element, so parts[0] exists; an empty first part
            // fails TryParse and leaves _target unchanged.
            string[] parts = data.Split(Sep);
            if (parts.Length >= 1
                && DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d))
            {
                _target = d;
            }
            // A missing or blank stored title keeps the current _title, which starts as the
            // localised name.
            if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
            {
                _title = parts[1];
            }
        }
        // Opens the editor when nothing was loaded, otherwise shows the countdown view; ticking
        // itself waits for OnShown.
        if (_target is null) ShowEdit(true);
        else ShowEdit(false);
        UpdateDisplay();
    }
}
