/*
 * Implements a countdown timer whose running state is an absolute end time in epoch milliseconds
 * rather than a tick counter, so the remaining time is always recomputed from the clock. The user
 * types digits into a mask that fills HH:MM:SS from the right. Toggle starts and pauses, and Reset
 * stops. UpdateDisplay both renders the time and detects expiry, notifying once. Each state change
 * is saved as "duration|end" through the host's delegate, and LoadState reads it back so a running
 * timer resumes.
 */
using System;
using System.Linq;
using System.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

public sealed class TimerWidget : WidgetBase
{
    public const string WidgetIdConst = "timer";

    private readonly TextBox _display;
    private readonly Button _startBtn;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set by OnShown and OnHidden; it decides whether Toggle starts ticking immediately.
    /// </summary>
    private bool _visible;

    // Countdown target in UTC epoch ms; 0 ⇒ stopped. Persisted, so a running
    // timer keeps counting across widget close/restart instead of resetting.
    private long _endEpochMs;
    /// <summary>
    /// The five-minute default applies until typed digits or loaded state replace it.
    /// </summary>
    private TimeSpan _duration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Guards expiry handling so the sound and notification happen once per run.
    /// </summary>
    private bool _fired;
    private bool _paused; // timer is paused and should resume from display on Start

    // Digit entry: user types digits, zero-padded to 6 mask slots (HH:MM:SS).
    private string _entry = "";

    public override string Title => Loc.Instance["Widget.Timer.Name"];

    public TimerWidget()
    {
        WidgetId = WidgetIdConst;

        // The initial text matches the five-minute default.
        _display = TimeUi.EditableDisplay("00:05:00");
        _display.IsReadOnlyCaretVisible = false;
        _display.PreviewKeyDown += Display_PreviewKeyDown;
        // Focusing a stopped timer clears the entry, so the display shows 00:00:00 ready for fresh
        // digits.
        _display.GotFocus += (_, _) =>
        {
            if (!Running)
            {
                _entry = "";
                _display.Text = MaskFromEntry();
            }
        };
        // Leaving the field commits whatever digits were typed.
        _display.LostFocus += (_, _) => CommitEditedTime();
        // Block paste via mask — only digits entered manually.
        System.Windows.DataObject.AddPastingHandler(_display, (_, e) => e.CancelCommand());

        _startBtn = TimeUi.PrimaryButton(Loc.Instance["Time.Start"], Toggle);
        var resetBtn = TimeUi.SecondaryButton(Loc.Instance["Time.Reset"], Reset);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 10, 0, 0)
        };
        buttons.Children.Add(_startBtn);
        buttons.Children.Add(resetBtn);

        Content = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children = { _display, buttons }
        };
    }

    private string MaskFromEntry()
    {
        // Digits fill from the right, e.g. entry "130" becomes "000130", which renders as
        // "00:01:30".
        var padded = _entry.PadLeft(6, '0');
        padded = padded.Substring(padded.Length - 6); // keep last 6 if more typed than fit
        return $"{padded[..2]}:{padded.Substring(2, 2)}:{padded.Substring(4, 2)}";
    }

    private TimeSpan EntryToDuration()
    {
        var padded = _entry.PadLeft(6, '0');
        padded = padded.Substring(padded.Length - 6);
        // Each pair can reach 99, and TimeSpan normalises the result, so "999999" becomes
        // 100:40:39.
        int h = int.Parse(padded[..2]);
        int m = int.Parse(padded.Substring(2, 2));
        int s = int.Parse(padded.Substring(4, 2));
        return new TimeSpan(h, m, s);
    }

    private void Display_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While running, every key is swallowed, Tab included.
        if (Running)
        {
            e.Handled = true;
            return;
        }
        var key = e.Key;
        // D0–D9 (34–43) and NumPad0–NumPad9
        int digit = -1;
        // The Key values for digits are consecutive, so the offset from D0 or NumPad0 is the digit
        // itself.
        if (key >= Key.D0 && key <= Key.D9) digit = key - Key.D0;
        else if (key >= Key.NumPad0 && key <= Key.NumPad9) digit = key - Key.NumPad0;
        if (digit >= 0)
        {
            // Digits beyond the sixth are ignored, but the display is still refreshed.
            if (_entry.Length < 6) _entry += digit.ToString();
            _display.Text = MaskFromEntry();
            // The caret is kept at the end because edits always act on the rightmost digit.
            _display.CaretIndex = _display.Text.Length;
            e.Handled = true;
            return;
        }
        if (key == Key.Back)
        {
            if (_entry.Length > 0) _entry = _entry[..^1];
            _display.Text = MaskFromEntry();
            _display.CaretIndex = _display.Text.Length;
            e.Handled = true;
            return;
        }
        if (key == Key.Enter)
        {
            // The commit happens first so that Toggle starts from the typed value.
            CommitEditedTime();
            Toggle();
            e.Handled = true;
            return;
        }
        // Tab is left unhandled so focus can move on.
        if (key == Key.Tab) return;
        e.Handled = true; // block other characters
    }

    private void CommitEditedTime()
    {
        if (Running) return;
        if (_entry.Length > 0)
        {
            var d = EntryToDuration();
            // An all-zero entry keeps the previous duration.
            if (d > TimeSpan.Zero) _duration = d;
        }
        _paused = false;
        UpdateDisplay();
        Save();
    }

    /// <summary>
    /// A non-zero end time is the only running flag; clearing it stops the timer everywhere.
    /// </summary>
    private bool Running => _endEpochMs > 0;

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// A passed end time reads as zero; while stopped, this is the stored duration.
    /// </summary>
    private TimeSpan Remaining => Running
        ? TimeSpan.FromMilliseconds(Math.Max(0, _endEpochMs - NowMs()))
        : _duration;

    private void Toggle()
    {
        if (Running)
        {
            // Pause: freeze the remaining time, keep the display value.
            _duration = Remaining;
            // The paused flag makes the next start resume from _duration instead of re-reading the
            // cleared entry.
            _endEpochMs = 0;
            _paused = true;
            _startBtn.Content = Loc.Instance["Time.Start"];
            SetEditable(true);
            StopTick();
        }
        else
        {
            // Prefer typed digits; fall back to last duration / persisted value.
            if (!_paused && _entry.Length > 0)
            {
                var d = EntryToDuration();
                if (d > TimeSpan.Zero) _duration = d;
            }
            // Falls back to five minutes if no positive duration exists.
            if (_duration <= TimeSpan.Zero) _duration = TimeSpan.FromMinutes(5);
            _fired = false;
            _paused = false;
            // For example, starting five minutes at time T sets the end to T + 300000.
            _endEpochMs = NowMs() + (long)_duration.TotalMilliseconds;
            _startBtn.Content = Loc.Instance["Time.Pause"];
            SetEditable(false);
            // When hidden, ticking is left for OnShown to begin.
            if (_visible) StartTick();
        }
        UpdateDisplay();
        Save();
    }

    private void Reset()
    {
        // _duration is left untouched, so the display returns to the last set duration.
        _endEpochMs = 0;
        _fired = false;
        _paused = false;
        _startBtn.Content = Loc.Instance["Time.Start"];
        SetEditable(true);
        StopTick();
        UpdateDisplay();
        Save();
    }

    private static string FormatHms(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Total hours are used, so values over 99 hours widen the field, e.g. "100:40:39".
        int h = (int)t.TotalHours;
        return $"{h:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    private void SetEditable(bool editable)
    {
        _display.IsReadOnly = !editable;
        _display.Focusable = editable;
        _display.Cursor = editable ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Arrow;
        // Becoming editable discards any partial digits.
        if (editable) _entry = "";
    }

    private void UpdateDisplay()
    {
        // Don't overwrite while the user is typing into the mask.
        if (!Running && _display.IsFocused) return;
        // Read once so that the rendered value and the expiry test agree.
        var remaining = Remaining;
        _display.Text = FormatHms(remaining);
        // Clearing the end time below makes later ticks see a stopped timer, in addition to the
        // _fired guard.
        if (Running && remaining <= TimeSpan.Zero && !_fired)
        {
            _fired = true;
            _endEpochMs = 0;
            _startBtn.Content = Loc.Instance["Time.Start"];
            SetEditable(true);
            StopTick();
            Notify();
            Save();
        }
    }

    private void Notify()
    {
        // A failure to play the sound is swallowed so the notification still posts.
        try { SystemSounds.Exclamation.Play(); } catch { }
        // The accent colour marks completion; OnShown restores Text.Primary.
        _display.SetResourceReference(Control.ForegroundProperty, "Accent");
        App.Notify(Loc.Instance["Widget.Timer.Name"], Loc.Instance["Time.Reached"]);
    }

    private void StartTick(bool background = false)
    {
        var interval = TimeSpan.FromMilliseconds(background ? 1000 : 250);
        // An existing timer only has its interval changed, which avoids attaching a second Tick
        // handler.
        if (_timer is not null) { _timer.Interval = interval; return; }
        _timer = new DispatcherTimer { Interval = interval };
        _timer.Tick += (_, _) => UpdateDisplay();
        _timer.Start();
    }

    private void StopTick()
    {
        _timer?.Stop();
        // Set to null so the next StartTick builds a fresh timer.
        _timer = null;
    }

    public override void OnShown()
    {
        _visible = true;
        _display.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        SetEditable(!Running);
        UpdateDisplay();
        // Switches back to the fast 250 ms tick after a hidden period.
        if (Running) StartTick();
    }

    public override void OnHidden()
    {
        _visible = false;
        // Keep ticking while hidden so the countdown still fires a notification.
        if (Running) StartTick(background: true);
        else StopTick();
    }

    public override void OnClosed() => StopTick();

    /// <summary>
    /// The format is "durationMs|endEpochMs", e.g. a stopped five-minute timer saves "300000|0".
    /// </summary>
    private void Save() => StoreInstanceData?.Invoke($"{(long)_duration.TotalMilliseconds}|{_endEpochMs}");

    public override void SaveData() => Save(); // persisted on every relevant change

    public override void LoadState()
    {
        var s = LoadInstanceData?.Invoke();
        if (!string.IsNullOrEmpty(s))
        {
            var parts = s.Split('|');
            // Short or non-numeric data is ignored and the defaults are kept; fields after the
            // second are ignored.
            if (parts.Length >= 2 && long.TryParse(parts[0], out var dur) && long.TryParse(parts[1], out var end))
            {
                _duration = TimeSpan.FromMilliseconds(dur);
                _endEpochMs = end; // preserved so a running timer resumes on restart
                // If the stored end has already passed, the UpdateDisplay below treats it as
                // expired and notifies immediately.
                if (Running)
                    _startBtn.Content = Loc.Instance["Time.Pause"];
                else if (end == 0 && dur == 0)
                    _paused = false;
            }
        }
        SetEditable(!Running);
        UpdateDisplay();
    }
}

/// <summary>
/// Catalog entry for the timer, giving its id, localisation keys, glyph, default size and a factory
/// for new views.
/// </summary>
public sealed class TimerDescriptor : IWidget
{
    public string Id => TimerWidget.WidgetIdConst;
    public string NameKey => "Widget.Timer.Name";
    public string DescKey => "Widget.Timer.Desc";
    public int GlyphCode => 0xE91C;
    public System.Windows.Size DefaultSize { get; } = new(220, 180);
    /// <summary>
    /// Multiple instances are allowed; each one persists through its own host-supplied delegates.
    /// </summary>
    public bool AllowMultiple => true;
    public WidgetBase CreateView() => new TimerWidget();
}
