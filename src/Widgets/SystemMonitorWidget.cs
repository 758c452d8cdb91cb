using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using SimpleStart.Services;
using SW = System.Windows;
using SWC = System.Windows.Controls;
using SWMedia = System.Windows.Media;

namespace SimpleStart.Widgets;

public sealed class SystemMonitorDescriptor : IWidget
{
    public string Id => SystemMonitorWidget.WidgetIdConst;
    public string NameKey => "Widget.SysMonitor.Name";
    public string DescKey => "Widget.SysMonitor.Desc";
    public int GlyphCode => 0xE9D9;
    public Size DefaultSize => new(240, 170);
    public WidgetBase CreateView() => new SystemMonitorWidget();
}

public sealed class SystemMonitorWidget : WidgetBase
{
    public const string WidgetIdConst = "sysmonitor";
    public override string Title => Loc.Instance["Widget.SysMonitor.Name"];

    private readonly MetricRow _cpu;
    private readonly MetricRow _ram;
    private readonly MetricRow _gpu;

    private DispatcherTimer? _timer;
    private PerformanceCounter? _cpuCounter;
    private PerformanceCounter? _ramAvailCounter;
    private PerformanceCounter[]? _gpuCounters;
    private double _totalRamMb;
    private bool _countersReady;
    private bool _settingUp;
    private bool _sampling;
    private bool _closed;

    public SystemMonitorWidget()
    {
        WidgetId = WidgetIdConst;
        _cpu = new MetricRow(Loc.Instance["Widget.SysMonitor.CPU"]);
        _ram = new MetricRow(Loc.Instance["Widget.SysMonitor.RAM"]);
        _gpu = new MetricRow(Loc.Instance["Widget.SysMonitor.GPU"]);

        var panel = new StackPanel();
        panel.Children.Add(_cpu);
        panel.Children.Add(_ram);
        panel.Children.Add(_gpu);
        Content = panel;
    }

    public override void OnShown()
    {
        // A live timer means the widget is already shown, so repeated calls do nothing.
        if (_timer != null) return;
        // _settingUp stops a second background setup when the widget is shown again before the
        // first finishes.
        if (!_countersReady && !_settingUp)
        {
            _settingUp = true;
            // Counter construction can be slow; never block the UI thread.
            _ = Task.Run(() =>
            {
                SetupCounters();
                // Flags are touched only on the UI thread; the first sample runs as soon as
                // counters exist.
                // A widget closed while setup ran releases the counters setup went on to create.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_closed) { DisposeCounters(); return; }
                    _countersReady = true; _settingUp = false; Sample();
                }));
            });
        }
        else if (_countersReady)
        {
            Sample();
        }
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        // Ticks before setup completes are skipped rather than reading null counters.
        _timer.Tick += (_, _) => { if (_countersReady) Sample(); };
        _timer.Start();
    }

    public override void OnHidden()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>
    /// Each metric fails on its own; a null counter later shows as "n/a" without affecting the
    /// others.
    /// </summary>
    private void SetupCounters()
    {
        // CPU — the first NextValue() primes the counter (first read returns 0).
        try
        {
            var pc = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            pc.NextValue();
            _cpuCounter = pc;
        }
        catch
        {
            _cpuCounter = null;
        }

        // RAM — used = total - available.
        try
        {
            _ramAvailCounter = new PerformanceCounter("Memory", "Available MBytes");
            // Total RAM comes from the GC's view of available memory; zero disables the RAM row.
            _totalRamMb = GetTotalRamMb();
        }
        catch
        {
            _ramAvailCounter = null;
        }

        // GPU — sum utilization across 3D engines.
        try
        {
            var cat = new PerformanceCounterCategory("GPU Engine");
            var instances = cat.GetInstanceNames();
            var list = new List<PerformanceCounter>();
            foreach (var inst in instances)
            {
                // Only 3D engine instances are summed; other engine types are left out of the GPU
                // figure.
                if (inst.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var c in cat.GetCounters(inst))
                    {
                        if (c.CounterName == "Utilization Percentage")
                        {
                            c.NextValue();
                            list.Add(c);
                        }
                    }
                }
            }
            // An empty list is stored as null so the GPU row reports unavailable.
            _gpuCounters = list.Count > 0 ? list.ToArray() : null;
        }
        catch
        {
            _gpuCounters = null;
        }
    }

    public override void OnClosed()
    {
        // Release the native counters — the view is recreated per page, so without this
        // they would leak whenever the widget's TTL expires or the page changes.
        _closed = true;
        DisposeCounters();
    }

    private void DisposeCounters()
    {
        _cpuCounter?.Dispose();
        _cpuCounter = null;
        _ramAvailCounter?.Dispose();
        _ramAvailCounter = null;
        if (_gpuCounters != null)
            foreach (var c in _gpuCounters) c.Dispose();
        _gpuCounters = null;
        // Clearing the ready flag makes the next OnShown build fresh counters.
        _countersReady = false;
    }

    private void Sample()
    {
        // NextValue can block, so overlapping samples are dropped, not queued.
        if (_sampling) return;        // previous sample still in flight — skip this tick
        _sampling = true;

        // Fields are copied so the background task keeps using the same counters even if they are
        // replaced meanwhile.
        var cpuC = _cpuCounter;
        var ramC = _ramAvailCounter;
        var gpuC = _gpuCounters;
        var totalRam = _totalRamMb;

        _ = Task.Run(() =>
        {
            double? cpu = cpuC != null ? SafeNext(cpuC) : null;

            double? ramUsedPct = null;
            double ramUsedGb = 0, ramTotalGb = 0;
            // A failed read leaves the row unavailable instead of showing nothing available.
            if (ramC != null && totalRam > 0 && SafeNext(ramC, double.NaN) is var avail && !double.IsNaN(avail))
            {
                var used = totalRam - avail;
                // Example: total 16 384 MB, available 4 096 MB, used 12 288 MB, which is 75% and
                // "12.0 / 16.0 GB".
                ramUsedPct = used / totalRam * 100.0;
                ramUsedGb = used / 1024.0;
                ramTotalGb = totalRam / 1024.0;
            }

            double? gpu = null;
            // GPU engine instances are per process, so the 3D set is brought up to date each time.
            if (gpuC != null) gpuC = RefreshGpuCounters(gpuC);
            if (gpuC != null)
            {
                double sum = 0;
                foreach (var c in gpuC) sum += SafeNext(c);
                // Several 3D engines can together exceed 100, so the sum is capped.
                gpu = Math.Min(100, sum);
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (cpu.HasValue) _cpu.Set(cpu.Value, $"{cpu.Value:0}%"); else _cpu.SetUnavailable();
                if (ramUsedPct.HasValue) _ram.Set(ramUsedPct.Value, $"{ramUsedGb:0.0} / {ramTotalGb:0.0} GB"); else _ram.SetUnavailable();
                if (gpu.HasValue) _gpu.Set(gpu.Value, $"{gpu.Value:0}%"); else _gpu.SetUnavailable();
                // The refreshed GPU set is kept, or released when the widget has closed meanwhile.
                if (!_closed) _gpuCounters = gpuC;
                else if (gpuC != null) foreach (var c in gpuC) c.Dispose();
                // Cleared on the UI thread only after the rows update, so the next tick can sample
                // again.
                _sampling = false;
            }));
        });
    }

    private static double SafeNext(PerformanceCounter c, double failed = 0)
    {
        // A failing read counts as zero, or as the caller's value, instead of ending the whole sample.
        try { return c.NextValue(); } catch { return failed; }
    }

    /// <summary>
    /// Releases the counters of 3D engine instances that are gone and adds primed ones for new
    /// instances, so processes that start using the GPU after setup are counted.
    /// </summary>
    private static PerformanceCounter[]? RefreshGpuCounters(PerformanceCounter[] current)
    {
        HashSet<string> live;
        try { live = new HashSet<string>(new PerformanceCounterCategory("GPU Engine").GetInstanceNames()); }
        catch { return current; }
        var list = new List<PerformanceCounter>();
        foreach (var c in current)
            if (live.Remove(c.InstanceName)) list.Add(c); else c.Dispose();
        foreach (var inst in live)
        {
            if (!inst.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;
            PerformanceCounter? c = null;
            try
            {
                c = new PerformanceCounter("GPU Engine", "Utilization Percentage", inst);
                c.NextValue();
                list.Add(c);
            }
            catch { c?.Dispose(); }
        }
        return list.Count > 0 ? list.ToArray() : null;
    }

    private static double GetTotalRamMb()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            if (info.TotalAvailableMemoryBytes > 0)
                return info.TotalAvailableMemoryBytes / (1024.0 * 1024.0);
        }
        catch { }
        return 0;
    }
}

/// <summary>A metric row: label, value text, and a determinate progress bar.</summary>
internal sealed class MetricRow : StackPanel
{
    private readonly TextBlock _value;
    private readonly Rectangle _bar;
    private readonly Border _track;

    public MetricRow(string label)
    {
        Margin = new Thickness(0, 0, 0, 10);

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var lbl = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold };
        // Bind label colour to the active theme.
        lbl.SetResourceReference(SWC.TextBlock.ForegroundProperty, "Text.Primary");
        Grid.SetColumn(lbl, 0);
        header.Children.Add(lbl);

        _value = new TextBlock { Text = "—", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
        _value.SetResourceReference(SWC.TextBlock.ForegroundProperty, "Text.Secondary");
        Grid.SetColumn(_value, 1);
        header.Children.Add(_value);

        Children.Add(header);

        // Determinate bar.
        _track = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 4, 0, 0),
        };
        _track.SetResourceReference(Border.BackgroundProperty, "Search.Bg");

        _bar = new Rectangle
        {
            Height = 6,
            RadiusX = 3,
            RadiusY = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0,
        };
        _bar.SetResourceReference(Rectangle.FillProperty, "Accent");

        var barHost = new Grid();
        barHost.Children.Add(_track);
        barHost.Children.Add(_bar);
        Children.Add(barHost);
    }

    public void Set(double percent, string text)
    {
        _value.Text = text;
        percent = Math.Clamp(percent, 0, 100);
        // Before layout the track has no width, so the row's own width stands in.
        var width = _track.ActualWidth > 0 ? _track.ActualWidth : ActualWidth;
        _bar.Width = width * percent / 100.0;
    }

    public void SetUnavailable()
    {
        _value.Text = "n/a";
        _bar.Width = 0;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Recompute bar width against the actual track width when the control is laid out.
        if (_value.Text.EndsWith("%") && double.TryParse(_value.Text.TrimEnd('%'), out var pct))
            _bar.Width = _track.ActualWidth * Math.Clamp(pct, 0, 100) / 100.0;
    }
}
