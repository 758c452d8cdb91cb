/*
 * Backs the settings screen. Each bindable property reads from and writes into the AppSettings
 * object taken from SettingsService, then saves and raises PropertyChanged so bound controls
 * refresh. Radio groups (theme, grid preset, snap trigger) and swatch highlights are derived from
 * those same stored values, so each change re-notifies the sibling properties that depend on it.
 * Widgets are kept in a master list of subscribed widgets and in a filtered ObservableCollection,
 * which is rebuilt on search, on pack reload and on subscription change until Detach unhooks it.
 * The update button runs a two-step check-then-install flow guarded by a busy flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using SimpleStart.Models;
using SimpleStart.Services;
using SimpleStart.Widgets;
using SimpleStart.Widgets.Packs;

namespace SimpleStart.ViewModels;

public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _s = SettingsService.Instance.Current;
    /// <summary>
    /// ToString(3) gives major.minor.build, for example 1.2.3 for assembly version 1.2.3.4. The
    /// literal is used only when the assembly reports no version.
    /// </summary>
    public string Version { get; } =
        typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
    private int _selectedCategory;
    /// <summary>
    /// Raises PropertyChanged on every set, even when the index is unchanged.
    /// </summary>
    public int SelectedCategory { get => _selectedCategory; set { _selectedCategory = value; Notify(nameof(SelectedCategory)); } }
    /// <summary>
    /// Starts from Updater.Pending. When that is non-null, the constructor shows an
    /// update-available status and the button offers to install rather than check.
    /// </summary>
    private SimpleStart.Services.Updater.UpdateInfo _update = SimpleStart.Services.Updater.Pending;
    /// <summary>
    /// True while DoUpdate is running, so a second click returns at once. It is exposed inverted as
    /// UpdateEnabled.
    /// </summary>
    private bool _updateBusy;
    public SettingsViewModel()
    {
        var swatches = new List<AccentSwatch>();
        // Each swatch's callback goes through the AccentColor setter, so clicking one applies,
        // saves and re-highlights exactly like any other accent change.
        foreach (var (name, value) in ThemeService.AccentPalette)
            swatches.Add(new AccentSwatch(name, value, color => AccentColor = color));
        AccentSwatches = swatches;
        // highlight the current selection by comparing against the (hex) value.
        foreach (var s in swatches)
            s.NotifySelection(_s.AccentColor);

        // Panel tint — same swatch shape. First entry is "Default" (empty
        // PanelTint), followed by the same accent palette.
        var tints = new List<AccentSwatch>
        {
            new AccentSwatch(Loc.Instance["Settings.Appearance.PanelColor.Default"],
                            "", color => PanelTint = color),
        };
        // These swatches share the accent palette entries but call the PanelTint setter, so they
        // never touch the stored accent.
        foreach (var (name, value) in ThemeService.AccentPalette)
            tints.Add(new AccentSwatch(name, value, color => PanelTint = color));
        PanelTintSwatches = tints;
        // A null PanelTint is compared as an empty string, so the Default swatch, whose value is
        // empty, is highlighted for it.
        foreach (var s in tints)
            s.NotifySelection(_s.PanelTint ?? "");

        // Grid size: -/+ spinners. Each clicks negative/positive by one and goes
        // through the setters's own clamp (min 4 columns / 3 rows, max 10 / 8)
        // and re-persistence.
        ColumnsDownCommand = new RelayCommand(_ => GridColumns--);
        ColumnsUpCommand   = new RelayCommand(_ => GridColumns++);
        RowsDownCommand    = new RelayCommand(_ => GridRows--);
        RowsUpCommand      = new RelayCommand(_ => GridRows++);
        // One command serves both steps of the update flow, and DoUpdate picks the step by whether
        // _update is set.
        UpdateCommand = new RelayCommand(_ => DoUpdate());
        // Assigned to the backing field rather than UpdateStatus, so no PropertyChanged is raised
        // while the object is still being built.
        if (_update != null)
            _updateStatus = string.Format(
                SimpleStart.Services.Loc.Instance["Settings.About.UpdateAvailable"], _update.Version);

        // Widgets — a toggle per subscribed widget, backed by WidgetCatalog /
        // WidgetSubscriptions. The search box filters the list. The list is rebuilt
        // when the subscriptions change.
        _allWidgets = WidgetCatalog.All
            .Where(w => WidgetSubscriptions.IsSubscribed(w.Id))
            .Select(w => new WidgetToggleVm(w))
            .ToList();
        // WidgetList starts as a full copy of the master list, which matches the empty initial
        // search. Later changes go through FilterWidgets.
        WidgetList = new System.Collections.ObjectModel.ObservableCollection<WidgetToggleVm>(_allWidgets);
        // The static event keeps a reference to this instance. Detach must be called when the
        // settings view goes away, or the list keeps rebuilding.
        WidgetSubscriptions.Changed += OnSubscriptionsChanged;

        // Language — one option per available language.
        var langs = new List<LanguageOption>();
        // Each option is given this view model so that selecting it can call SetLanguage back
        // here.
        foreach (var (code, name) in Loc.AvailableLanguages())
            langs.Add(new LanguageOption(code, name, this));
        Languages = langs;
        // Highlights the option whose code matches the saved language.
        foreach (var l in langs)
            l.NotifySelection(_s.Language);
    }

    public IReadOnlyList<LanguageOption> Languages { get; }

    internal void SetLanguage(string code)
    {
        // The match ignores case, so re-picking the current language (for example "EN" against
        // "en") skips the switch, the save and the refreshes below.
        if (string.Equals(_s.Language, code, StringComparison.OrdinalIgnoreCase)) return;
        _s.Language = code;
        Loc.Instance.SetLanguage(code);   // switch the UI language
        Apply();                          // persist the choice
        foreach (var l in Languages) l.NotifySelection(code);
        // Only _allWidgets is walked. WidgetList holds the same instances, so widgets hidden by
        // the search also get fresh texts for when they reappear.
        foreach (var w in _allWidgets) w.RefreshTexts();   // localized widget texts
    }

    // ---- Widgets ---------
    public ObservableCollection<WidgetToggleVm> WidgetList { get; }

    // Search box: filters the widget list as you type. Bound to the search TextBox.
    private string _widgetSearch = "";
    public string WidgetSearch
    {
        get => _widgetSearch;
        // A null from the binding becomes empty, which shows every widget. Filtering runs before
        // the notification.
        set { _widgetSearch = value ?? ""; FilterWidgets(); Notify(nameof(WidgetSearch)); }
    }

    // Rebuild the visible list from the master list, applying the search filter. Clear+Add
    // (never a replace-assignment), so bindings to the collection stay intact.
    private void FilterWidgets()
    {
        // The query is trimmed and lowered with the invariant culture, and Contains is an ordinal,
        // case-sensitive match. For example, " Clock " becomes "clock" and matches only a
        // SearchText containing that exact lower-case run.
        var q = _widgetSearch.Trim().ToLowerInvariant();
        WidgetList.Clear();
        foreach (var vm in _allWidgets)
        {
            if (q.Length == 0 || vm.SearchText.Contains(q))
                WidgetList.Add(vm);
        }
    }

    /// <summary>Rediscover script packs; the Settings list and the running app both follow.</summary>
    public void ReloadWidgetPacks()
    {
        // Packs are rediscovered first, then the running app refreshes. The Settings list is
        // rebuilt last, so it reads the catalog after both.
        WidgetPackLoader.Reload();
        App.Widgets.RefreshPacks();
        RebuildWidgetList();
    }

    /// <summary>Re-sync the list after the set of registered widgets changed — only
    /// <em>subscribed</em> widgets are toggleable here.</summary>
    private void RebuildWidgetList()
    {
        // Refills the master list in place with new toggle objects for every currently subscribed
        // widget. FilterWidgets then re-applies the current search text.
        _allWidgets.Clear();
        _allWidgets.AddRange(WidgetCatalog.All.Where(w => WidgetSubscriptions.IsSubscribed(w.Id))
                                              .Select(w => new WidgetToggleVm(w)));
        FilterWidgets();
    }

    /// <summary>
    /// Any raise of WidgetSubscriptions.Changed rebuilds the whole list; nothing about the change
    /// is inspected.
    /// </summary>
    private void OnSubscriptionsChanged() => RebuildWidgetList();

    /// <summary>
    /// Removes the handler added in the constructor. After this, the list no longer follows
    /// subscription changes.
    /// </summary>
    public void Detach() => WidgetSubscriptions.Changed -= OnSubscriptionsChanged;
    /// <summary>
    /// The reference is readonly but the list is mutated in place, so FilterWidgets always reads
    /// the current set of subscribed widgets.
    /// </summary>
    private readonly List<WidgetToggleVm> _allWidgets;

    /// <summary>
    /// These plain toggles write through to the settings, save via Apply and notify on every set,
    /// with no check for an unchanged value.
    /// </summary>
    public bool StartWithWindows
    {
        get => _s.StartWithWindows;
        set { _s.StartWithWindows = value; Apply(); Notify(nameof(StartWithWindows)); }
    }
    public bool InterceptStartButton
    {
        get => _s.InterceptStartButton;
        set { _s.InterceptStartButton = value; Apply(); Notify(nameof(InterceptStartButton)); }
    }
    public bool RightClickNativeStart
    {
        get => _s.RightClickNativeStart;
        set { _s.RightClickNativeStart = value; Apply(); Notify(nameof(RightClickNativeStart)); }
    }
    public bool InterceptWindowsKey
    {
        get => _s.InterceptWindowsKey;
        set { _s.InterceptWindowsKey = value; Apply(); Notify(nameof(InterceptWindowsKey)); }
    }

    /// <summary>Radio group — setting one of the theme options to true applies the mode
    /// immediately via `ThemeService.SetMode` and persists.</summary>
    public bool ThemeAuto
    {
        get => _s.Theme == ThemeMode.Auto;
        // Only an assignment of true acts. The false that a radio control sends to the option it
        // unchecks is ignored.
        set { if (value) SetTheme(ThemeMode.Auto); }
    }
    public bool ThemeLight
    {
        get => _s.Theme == ThemeMode.Light;
        set { if (value) SetTheme(ThemeMode.Light); }
    }
    public bool ThemeDark
    {
        get => _s.Theme == ThemeMode.Dark;
        set { if (value) SetTheme(ThemeMode.Dark); }
    }
    private void SetTheme(ThemeMode mode)
    {
        // There is no check for an unchanged value, so picking the current mode reapplies it and
        // saves again. Saving goes through Save rather than Apply.
        _s.Theme = mode;
        ThemeService.SetMode(mode);
        SettingsService.Instance.Save();
        // All three are raised because switching modes flips two radio states at once; for
        // example, Light to Dark turns ThemeLight off and ThemeDark on.
        Notify(nameof(ThemeAuto)); Notify(nameof(ThemeLight)); Notify(nameof(ThemeDark));
    }

    // Accent color. Each swatch sets AccentColor, which applies the accent
    // immediately via ThemeService.SetAccent so panels recolor in place.
    public IReadOnlyList<AccentSwatch> AccentSwatches { get; }
    public string AccentColor
    {
        get => _s.AccentColor;
        set
        {
            _s.AccentColor = value;
            ThemeService.SetAccent(value);
            SettingsService.Instance.Save();
            // Every swatch re-checks its highlight against the new value, so the previously
            // selected swatch turns off.
            foreach (var sw in AccentSwatches)
                sw.NotifySelection(value);
            Notify(nameof(AccentColor));
        }
    }

    // Panel tint. Shares the same palette as AccentColor but writes to
    // PanelTint instead, applied via ThemeService.SetTint.
    public IReadOnlyList<AccentSwatch> PanelTintSwatches { get; }
    public string PanelTint
    {
        get => _s.PanelTint;
        set
        {
            // Null becomes empty, which is what the Default tint swatch stands for. The normalized
            // value is the one applied, saved and compared.
            _s.PanelTint = value ?? "";
            ThemeService.SetTint(_s.PanelTint);
            SettingsService.Instance.Save();
            foreach (var sw in PanelTintSwatches)
                sw.NotifySelection(_s.PanelTint);
            Notify(nameof(PanelTint));
        }
    }

    public int GridColumns
    {
        get => _s.GridColumns;
        set
        {
            // Customization min/max: 4 columns / 3 rows.
            var v = Math.Clamp(value, StartPanelViewModel.MinCols, StartPanelViewModel.MaxCols);
            // The value is clamped first, then the setter stops if nothing changed. At MaxCols an
            // increment passes MaxCols+1, which clamps back to MaxCols and returns without saving
            // or notifying.
            if (_s.GridColumns == v) return;
            _s.GridColumns = v;
            Apply();
            NotifyGrid();
        }
    }
    public int GridRows
    {
        get => _s.GridRows;
        set
        {
            // Follows the same clamp-then-compare pattern as GridColumns, bounded by the
            // visible-row limits.
            var v = Math.Clamp(value, StartPanelViewModel.MinVisibleRows, StartPanelViewModel.MaxVisibleRows);
            if (_s.GridRows == v) return;
            _s.GridRows = v;
            Apply();
            NotifyGrid();
        }
    }

    // Presets: exactly three, each a radio group — Small (8×5),
    // Medium (6×4), Large (5×3); they write the same GridColumns/GridRows
    // the spinners above edit. Derived from those, so they stay in sync.
    public bool GridSmall
    {
        // True only on an exact column and row match, so a spinner-made grid such as 7×4 leaves
        // all three presets unchecked.
        get => IsGrid(8, 5);
        set { if (value) SetGrid(8, 5); }
    }
    public bool GridMedium
    {
        get => IsGrid(6, 4);
        set { if (value) SetGrid(6, 4); }
    }
    public bool GridLarge
    {
        get => IsGrid(5, 3);
        set { if (value) SetGrid(5, 3); }
    }
    private bool IsGrid(int c, int r) => _s.GridColumns == c && _s.GridRows == r;
    /// <summary>
    /// Writes both values directly, bypassing the spinner clamps, and saves once for the pair.
    /// </summary>
    private void SetGrid(int c, int r)
    {
        if (_s.GridColumns == c && _s.GridRows == r) return;
        _s.GridColumns = c;
        _s.GridRows = r;
        Apply();
        NotifyGrid();
    }
    /// <summary>
    /// Raised after any grid change because the preset flags are computed from the two numbers; for
    /// example, moving from 6×4 to 7×4 turns GridMedium off.
    /// </summary>
    private void NotifyGrid()
    {
        Notify(nameof(GridColumns)); Notify(nameof(GridRows));
        Notify(nameof(GridSmall)); Notify(nameof(GridMedium)); Notify(nameof(GridLarge));
    }

    public ICommand ColumnsDownCommand { get; }
    public ICommand ColumnsUpCommand { get; }
    public ICommand RowsDownCommand { get; }
    public ICommand RowsUpCommand { get; }

    public double PanelOpacity
    {
        get => _s.PanelOpacity;
        // Clamped to 0.7–1.0, so 0.5 is stored as 0.7. The notification lets a bound slider snap
        // to the stored value.
        set { _s.PanelOpacity = Math.Clamp(value, 0.7, 1.0); Apply(); Notify(nameof(PanelOpacity)); }
    }
    /// <summary>“Show background texture” — show/hide the grain overlay over the panel bg.</summary>
    public bool ShowBackgroundTexture
    {
        get => _s.ShowBackgroundTexture;
        set { _s.ShowBackgroundTexture = value; Apply(); Notify(nameof(ShowBackgroundTexture)); }
    }
    public bool ShowSearchBox
    {
        get => _s.ShowSearchBox;
        set { _s.ShowSearchBox = value; Apply(); Notify(nameof(ShowSearchBox)); }
    }
    public bool ShowProfile
    {
        get => _s.ShowProfile;
        set { _s.ShowProfile = value; Apply(); Notify(nameof(ShowProfile)); }
    }
    public bool ShowPowerButtons
    {
        get => _s.ShowPowerButtons;
        set { _s.ShowPowerButtons = value; Apply(); Notify(nameof(ShowPowerButtons)); }
    }

    // Quick Link toggles: per-glyph visibility.
    public bool QuickFileExplorer
    {
        // Each quick-link flag follows the same write, Apply and notify pattern as the toggles
        // above.
        get => _s.QuickFileExplorer;
        set { _s.QuickFileExplorer = value; Apply(); Notify(nameof(QuickFileExplorer)); }
    }
    public bool QuickDocuments
    {
        get => _s.QuickDocuments;
        set { _s.QuickDocuments = value; Apply(); Notify(nameof(QuickDocuments)); }
    }
    public bool QuickDownloads
    {
        get => _s.QuickDownloads;
        set { _s.QuickDownloads = value; Apply(); Notify(nameof(QuickDownloads)); }
    }
    public bool QuickPictures
    {
        get => _s.QuickPictures;
        set { _s.QuickPictures = value; Apply(); Notify(nameof(QuickPictures)); }
    }
    public bool QuickMusic
    {
        get => _s.QuickMusic;
        set { _s.QuickMusic = value; Apply(); Notify(nameof(QuickMusic)); }
    }
    public bool QuickVideos
    {
        get => _s.QuickVideos;
        set { _s.QuickVideos = value; Apply(); Notify(nameof(QuickVideos)); }
    }
    public bool QuickWidgetCatalog
    {
        get => _s.QuickWidgetCatalog;
        set { _s.QuickWidgetCatalog = value; Apply(); Notify(nameof(QuickWidgetCatalog)); }
    }
    public bool QuickSettings
    {
        get => _s.QuickSettings;
        set { _s.QuickSettings = value; Apply(); Notify(nameof(QuickSettings)); }
    }

    // Window snap
    public bool SnapEnabled
    {
        get => _s.SnapEnabled;
        set { _s.SnapEnabled = value; Apply(); Notify(nameof(SnapEnabled)); }
    }

    // "Snap to layout" radio group: Shift or Always.
    public bool SnapTriggerShift
    {
        get => _s.SnapTrigger == SnapTrigger.Shift;
        set { if (value) SetSnapTrigger(SnapTrigger.Shift); }
    }
    public bool SnapTriggerAlways
    {
        get => _s.SnapTrigger == SnapTrigger.Always;
        set { if (value) SetSnapTrigger(SnapTrigger.Always); }
    }
    private void SetSnapTrigger(SnapTrigger t)
    {
        // Unlike SetTheme, an unchanged trigger returns before saving. Both radio flags are raised
        // because a change flips them both.
        if (_s.SnapTrigger == t) return;
        _s.SnapTrigger = t;
        Apply();
        Notify(nameof(SnapTriggerShift)); Notify(nameof(SnapTriggerAlways));
    }

    // Snap hotkeys inside the panel.
    public bool SnapHotkeys
    {
        get => _s.SnapHotkeys;
        set { _s.SnapHotkeys = value; Apply(); Notify(nameof(SnapHotkeys)); }
    }

    public RelayCommand UpdateCommand { get; }
    /// <summary>
    /// Switches from the check label to the install label once _update is set, formatting in the
    /// found version.
    /// </summary>
    public string UpdateButtonText => _update == null
        ? SimpleStart.Services.Loc.Instance["Settings.About.CheckUpdates"]
        : string.Format(SimpleStart.Services.Loc.Instance["Settings.About.UpdateNow"], _update.Version);
    private string _updateStatus = "";
    /// <summary>
    /// Also raises UpdateStatusVisible, which is derived from the status length, so the status line
    /// shows or hides along with it.
    /// </summary>
    public string UpdateStatus { get => _updateStatus; private set { _updateStatus = value; Notify(nameof(UpdateStatus)); Notify(nameof(UpdateStatusVisible)); } }
    public bool UpdateStatusVisible => _updateStatus.Length > 0;
    public bool UpdateEnabled => !_updateBusy;
    private bool _updateDownloading;
    public bool UpdateDownloading
    {
        get => _updateDownloading;
        private set { _updateDownloading = value; Notify(nameof(UpdateDownloading)); }
    }
    private double _updateProgress;
    public double UpdateProgress
    {
        get => _updateProgress;
        private set { _updateProgress = value; Notify(nameof(UpdateProgress)); }
    }

    private async void DoUpdate()
    {
        // The command starts this async void method without awaiting it. The flag stops a second
        // click from starting another run while the first is still awaiting.
        if (_updateBusy) return;
        _updateBusy = true;
        Notify(nameof(UpdateEnabled));
        try {
            // The first click checks. If nothing is found, _update stays null and the next click
            // checks again; once an update is found, the next click installs it.
            if (_update == null) {
                UpdateStatus = SimpleStart.Services.Loc.Instance["Settings.About.Checking"];
                _update = await SimpleStart.Services.Updater.CheckAsync();
                Notify(nameof(UpdateButtonText));
                UpdateStatus = _update == null
                    ? SimpleStart.Services.Loc.Instance["Settings.About.UpToDate"]
                    : string.Format(SimpleStart.Services.Loc.Instance["Settings.About.UpdateAvailable"], _update.Version);
            } else {
                UpdateStatus = SimpleStart.Services.Loc.Instance["Settings.About.Installing"];
                // Hands the found update to the updater. The status stays on Installing unless
                // this throws.
                SimpleStart.Services.Updater.BeginUpdate(_update);
            }
        } catch {
            // Any exception from the check, from starting the install or from formatting ends
            // here, so none escapes the async void method.
            UpdateStatus = SimpleStart.Services.Loc.Instance["Settings.About.UpdateFailed"];
        } finally {
            // Runs on success and on failure alike, re-enabling the button.
            _updateBusy = false;
            Notify(nameof(UpdateEnabled));
        }
    }

    /// <summary>
    /// Used by the layout-affecting setters. Theme, accent and tint call Save directly instead.
    /// </summary>
    private void Apply()
    {
        // Settings changes affect layout — notify the window.
        SettingsService.Instance.SaveAndNotify();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// PropertyChanged is null until something binds, which is why the invoke is null-conditional.
    /// </summary>
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
