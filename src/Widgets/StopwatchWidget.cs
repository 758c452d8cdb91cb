/*
 * Provides a stopwatch widget and its descriptor. Elapsed time is kept as a paused total plus the
 * Unix-millisecond start of the current run, so it is always recomputed from the wall clock and
 * keeps counting while the widget is hidden or the state is reloaded. Toggle and Reset change that
 * pair and persist it as "baseMs|startMs"; LoadState parses it back. A 100 ms DispatcherTimer only
 * redraws the text, and runs only while the stopwatch is both running and shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

public sealed class StopwatchDescriptor : IWidget
{
    public string Id          => StopwatchWidget.WidgetIdConst;
    public string NameKey     => "Widget.Stopwatch.Name";
    public string DescKey     => "Widget.Stopwatch.Desc";
    public int    GlyphCode   => 0xE916;
    public Size   DefaultSize => new(220, 150);
    public bool   AllowMultiple => true;
    public WidgetBase CreateView() => new StopwatchWidget();
}

public sealed class StopwatchWidget : WidgetBase
{
    public const string WidgetIdConst = "stopwatch";

    public override string Title => Loc.Instance["Widget.Stopwatch.Name"];

    private readonly TextBlock _display;
    private readonly Button _startBtn;
    private DispatcherTimer? _timer;
    private bool _visible;

    // Running state is persisted as (accumulated + current-run start epoch).
    private TimeSpan _base = TimeSpan.Zero;     // accumulated while paused
    /// <summary>
    /// Running tests for a positive value, so any start of zero or below reads as paused.
    /// </summary>
    private long _runStartEpochMs;              // 0 = paused

    public StopwatchWidget()
    {
        WidgetId = WidgetIdConst;
        _display = TimeUi.Display("0:00.0");

        _startBtn = TimeUi.PrimaryButton(Loc.Instance["Time.Start"], Toggle);
        var resetBtn = TimeUi.SecondaryButton(Loc.Instance["Time.Reset"], Reset);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        buttons.Children.Add(_startBtn);
        buttons.Children.Add(resetBtn);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(_display);
        stack.Children.Add(buttons);
        Content = stack;
    }

    private bool Running => _runStartEpochMs > 0;

    /// <summary>
    /// Example: base 5 000 ms, run started at 1 000 000 ms, now 1 002 500 ms gives 7.5 s.
    /// </summary>
    private TimeSpan Elapsed => Running
        ? _base + TimeSpan.FromMilliseconds(NowMs() - _runStartEpochMs)
        : _base;

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void Toggle()
    {
        if (Running)
        {
            // Elapsed must be folded into _base before the start is cleared, because Elapsed
            // itself reads the start.
            _base = Elapsed;
            _runStartEpochMs = 0;
            _startBtn.Content = Loc.Instance["Time.Start"];
            StopTick();
        }
        else
        {
            _runStartEpochMs = NowMs();
            _startBtn.Content = Loc.Instance["Time.Pause"];
            // When hidden, only the start time is recorded; OnShown starts the ticker later.
            if (_visible) StartTick();
        }
        Save();
    }

    private void Reset()
    {
        _base = TimeSpan.Zero;
        // A running stopwatch restarts from zero instead of stopping, because its run start moves
        // to now.
        if (Running) _runStartEpochMs = NowMs();
        UpdateDisplay();
        Save();
    }

    private void UpdateDisplay() => _display.Text = TimeUi.FormatUp(Elapsed);

    private void StartTick()
    {
        // Keeps a second timer from being created when OnShown and Toggle both start ticking.
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => UpdateDisplay();
        _timer.Start();
    }

    private void StopTick()
    {
        _timer?.Stop();
        _timer = null;
    }

    public override void OnShown()
    {
        _visible = true;
        UpdateDisplay();
        if (Running) StartTick();
    }

    public override void OnHidden()
    {
        _visible = false;
        StopTick();
    }

    private void Save() =>
        StoreInstanceData?.Invoke($"{(long)_base.TotalMilliseconds}|{_runStartEpochMs}");

    public override void SaveData() => Save();

    public override void LoadState()
    {
        var data = LoadInstanceData?.Invoke();
        if (!string.IsNullOrEmpty(data))
        {
            var parts = data.Split('|');
            // Malformed or partial data is ignored, leaving the zero, paused state.
            if (parts.Length >= 2 &&
                long.TryParse(parts[0], out var baseMs) &&
                long.TryParse(parts[1], out var startMs))
            {
                _base = TimeSpan.FromMilliseconds(baseMs);
                _runStartEpochMs = startMs;
                // Only the label changes here; the ticker waits for OnShown.
                if (Running) _startBtn.Content = Loc.Instance["Time.Pause"];
            }
        }
        UpdateDisplay();
    }
}
