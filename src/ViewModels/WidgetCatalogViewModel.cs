/*
 * Backs the widget catalog page. The constructor wraps each widget from WidgetCatalog.All in one
 * WidgetCatalogItemVm. RefreshViews filters those items by the search text into AllWidgets and
 * Subscribed. Each card calls back into the page when its subscription changes, so the lists are
 * rebuilt and every card re-reads its state. The manage action lists a widget's instances under
 * category 4, and the create tab keeps a chat that answers each message with one fixed localized
 * reply.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using SimpleStart.Services;
using SimpleStart.Widgets;
using SimpleStart.Widgets.Packs;

namespace SimpleStart.ViewModels;

/// <summary>A single widget in the catalog, its subscription and add state.</summary>
public sealed class WidgetCatalogItemVm : INotifyPropertyChanged
{
    private readonly IWidget _widget;
    /// <summary>
    /// Owner callback, run after a subscription change has been written.
    /// </summary>
    private readonly Action _onChanged;

    public WidgetCatalogItemVm(IWidget widget, Action onChanged, Action onManage)
    {
        _widget = widget;
        _onChanged = onChanged;
        // Goes through the Subscribed setter, so the store is updated and the owner is notified.
        ToggleCommand = new RelayCommand(_ => { Subscribed = !Subscribed; });
        ManageCommand = new RelayCommand(_ => onManage());
    }

    public bool AllowMultiple => _widget.AllowMultiple;
    public ICommand ManageCommand { get; }
    private bool IsPack => _widget is PackWidgetDescriptor;

    public string Id => _widget.Id;
    /// <summary>
    /// Pack widgets carry their display text directly in NameKey; other widgets hold a localization
    /// key.
    /// </summary>
    public string Name => IsPack ? _widget.NameKey : Loc.Instance[_widget.NameKey];
    public string Description => IsPack ? _widget.DescKey : Loc.Instance[_widget.DescKey];
    /// <summary>
    /// GlyphCode is a Unicode code point. ConvertFromUtf32 may return a surrogate pair, and it
    /// throws for values that are not valid code points.
    /// </summary>
    public string Glyph => char.ConvertFromUtf32(_widget.GlyphCode);
    public ICommand ToggleCommand { get; }

    /// <summary>Whether the widget is subscribed and shown on the chooser.</summary>
    public bool Subscribed
    {
        get => WidgetSubscriptions.IsSubscribed(_widget.Id);
        set
        {
            // Skipping an unchanged value avoids a redundant write and stops the owner from
            // rebuilding its lists for nothing.
            if (value == Subscribed) return;
            WidgetSubscriptions.Set(_widget.Id, value);
            Notify(nameof(Subscribed));
            Notify(nameof(SubscribeLabel));
            Notify(nameof(Enabled));
            // Runs last, so the owner rebuilds its lists from the store that has already been
            // updated.
            _onChanged();
        }
    }

    /// <summary>Whether a subscribed widget is currently switched on.</summary>
    public bool Enabled
    {
        get => App.Widgets.IsEnabled(_widget.Id);
        set
        {
            if (value == Enabled) return;
            App.Widgets.SetEnabled(_widget.Id, value);
            Notify(nameof(Enabled));
        }
    }

    public string SubscribeLabel => Loc.Instance[Subscribed ? "WidgetCatalog.Unsubscribe" : "WidgetCatalog.Subscribe"];

    /// <summary>
    /// An empty query matches every item. The caller passes a trimmed query, so "clo" matches a
    /// name such as "Clock" regardless of case.
    /// </summary>
    public bool Matches(string q) =>
        q.Length == 0
        || Name.Contains(q, StringComparison.OrdinalIgnoreCase)
        || Description.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>Refreshes the translated text after a language change.</summary>
    public void Refresh()
    {
        // Raises every displayed property so bindings re-read it. This covers a language change
        // and also a change made elsewhere in the store.
        Notify(nameof(Name));
        Notify(nameof(Description));
        Notify(nameof(Subscribed));
        Notify(nameof(SubscribeLabel));
        Notify(nameof(Enabled));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

/// <summary>One instance of a widget, shown under a managed widget.</summary>
public sealed class WidgetInstanceVm : INotifyPropertyChanged
{
    private readonly string _instanceId;
    private readonly Action _onChanged;

    public WidgetInstanceVm(string instanceId, string fallback, Action onChanged, Action onDelete)
    {
        _instanceId = instanceId;
        // The caller passes a numbered fallback such as "Clock 2".
        Placeholder = fallback;
        _onChanged = onChanged;
        DeleteCommand = new RelayCommand(_ => onDelete());
    }

    /// <summary>Shown in the name box while the real name is empty.</summary>
    public string Placeholder { get; }

    public string Name
    {
        get => App.Widgets.InstanceName(_instanceId);
        // Unlike Enabled, there is no equality check: every assignment is written and notified.
        set { App.Widgets.RenameInstance(_instanceId, value); Notify(nameof(Name)); }
    }

    public bool Enabled
    {
        get => App.Widgets.InstanceEnabled(_instanceId);
        set
        {
            if (value == Enabled) return;
            if (value) App.Widgets.EnableInstance(_instanceId);
            else App.Widgets.DisableInstance(_instanceId);
            Notify(nameof(Enabled));
            // The owner passes RefreshCards here, so catalog cards re-read their state after an
            // instance is toggled.
            _onChanged();
        }
    }

    public ICommand DeleteCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

/// <summary>One message in the widget create conversation.</summary>
public sealed class ChatMessageVm
{
    public bool IsUser { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>State for the widget catalog page: category, search and add actions.</summary>
public sealed class WidgetCatalogViewModel : INotifyPropertyChanged
{
    private readonly List<WidgetCatalogItemVm> _all;
    private IWidget? _managed;
    private int _selectedCategory;

    public string ManagedName { get; private set; } = "";
    private string _search = "";
    private string _draft = "";

    public WidgetCatalogViewModel()
    {
        // Make a pack added since start-up appear without a restart.
        WidgetPackLoader.Reload();
        // A fixed snapshot taken after the reload. Search only filters this list and never creates
        // new items.
        _all = WidgetCatalog.All
            .Select(w => new WidgetCatalogItemVm(w, OnSubscriptionChanged,
                () => OpenInstances(w)))
            .ToList();
        AllWidgets = new ObservableCollection<WidgetCatalogItemVm>();
        Subscribed = new ObservableCollection<WidgetCatalogItemVm>();
        Instances = new ObservableCollection<WidgetInstanceVm>();
        ChatMessages = new ObservableCollection<ChatMessageVm>();
        SendCommand = new RelayCommand(_ => Send());
        AddInstanceCommand = new RelayCommand(_ =>
        {
            // Does nothing until a widget has been opened for management.
            if (_managed is null) return;
            App.Widgets.AddInstance(_managed);
            RefreshInstances();
        });
        BackCommand = new RelayCommand(_ => SelectedCategory = 0);
        // Fills both lists with the empty search, so every widget shows at start.
        RefreshViews();
    }

    public ObservableCollection<WidgetInstanceVm> Instances { get; }
    public ICommand AddInstanceCommand { get; }
    public ICommand BackCommand { get; }
    public bool HasInstances => Instances.Count > 0;

    /// <summary>
    /// Same rule as WidgetCatalogItemVm.Name: pack names are shown as they are, and others are
    /// translated.
    /// </summary>
    private static string WidgetName(IWidget w) =>
        w is PackWidgetDescriptor ? w.NameKey : Loc.Instance[w.NameKey];

    private void OpenInstances(IWidget w)
    {
        _managed = w;
        ManagedName = WidgetName(w);
        Notify(nameof(ManagedName));
        RefreshInstances();
        // Set after the instances are filled. Category 4 has no Tab property, so no tab reads as
        // selected, and ShowSearch turns false.
        SelectedCategory = 4;
    }

    private void RefreshInstances()
    {
        Instances.Clear();
        if (_managed is not null)
        {
            // Placeholders are numbered from 1 in the order the store returns. After a delete the
            // list is rebuilt, so the numbers shift: removing the first of three turns "Clock 2"
            // into "Clock 1".
            var n = 1;
            foreach (var id in App.Widgets.InstanceIds(_managed.Id))
            {
                Instances.Add(new WidgetInstanceVm(id, $"{ManagedName} {n++}", RefreshCards, () =>
                {
                    // Each delete lambda captures its own id, because the foreach variable is
                    // fresh on every pass.
                    App.Widgets.DeleteInstance(id);
                    RefreshInstances();
                }));
            }
        }
        Notify(nameof(HasInstances));
        // Cards are refreshed too, since adding, deleting or toggling instances can change what a
        // card shows.
        RefreshCards();
    }

    private void RefreshCards()
    {
        foreach (var c in _all) c.Refresh();
    }

    public ObservableCollection<WidgetCatalogItemVm> AllWidgets { get; }
    public ObservableCollection<WidgetCatalogItemVm> Subscribed { get; }

    public bool HasSubscribed => Subscribed.Count > 0;

    /// <summary>Active category: 0 subscribed, 1 all, 2 community, 3 create, 4 manage.</summary>
    public int SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Returning early on an unchanged value avoids raising six notifications for nothing.
            if (_selectedCategory == value) return;
            _selectedCategory = value;
            Notify(nameof(SelectedCategory));
            Notify(nameof(TabSubscribed));
            Notify(nameof(TabAll));
            Notify(nameof(TabCommunity));
            Notify(nameof(TabCreate));
            Notify(nameof(ShowSearch));
        }
    }

    /// <summary>
    /// Assigning false is ignored, so a tab being unchecked never changes the category; only
    /// checking a tab switches to it.
    /// </summary>
    public bool TabSubscribed { get => _selectedCategory == 0; set { if (value) SelectedCategory = 0; } }
    public bool TabAll { get => _selectedCategory == 1; set { if (value) SelectedCategory = 1; } }
    public bool TabCommunity { get => _selectedCategory == 2; set { if (value) SelectedCategory = 2; } }
    public bool TabCreate { get => _selectedCategory == 3; set { if (value) SelectedCategory = 3; } }
    /// <summary>
    /// The unsigned cast folds a negative value into a large number, so only 0 and 1 show search.
    /// For example, -1 becomes 4294967295, which is greater than 1.
    /// </summary>
    public bool ShowSearch => (uint)_selectedCategory <= 1u;

    public string Search
    {
        get => _search;
        // Null becomes empty. Every assignment rebuilds the lists, even when the value is
        // unchanged.
        set { _search = value ?? ""; Notify(nameof(Search)); RefreshViews(); }
    }

    private void OnSubscriptionChanged()
    {
        RefreshViews();
        // Every card is refreshed, not just the one that changed.
        foreach (var c in _all) c.Refresh();
    }

    private void RefreshViews()
    {
        // Trimming lets "  clock " match the same items as "clock".
        var q = _search.Trim();
        AllWidgets.Clear();
        Subscribed.Clear();
        foreach (var c in _all)
        {
            if (!c.Matches(q)) continue;
            AllWidgets.Add(c);
            // Subscribed is always a subset of the filtered list, kept in catalog order.
            if (c.Subscribed) Subscribed.Add(c);
        }
        // HasSubscribed counts only the filtered items, so a search that matches no subscribed
        // widget reports false.
        Notify(nameof(HasSubscribed));
    }

    public ObservableCollection<ChatMessageVm> ChatMessages { get; }
    public ICommand SendCommand { get; }
    public bool HasChat => ChatMessages.Count > 0;

    public string Draft { get => _draft; set { _draft = value ?? ""; Notify(nameof(Draft)); } }

    private void Send()
    {
        var text = _draft.Trim();
        // A draft that is empty or whitespace only adds nothing.
        if (text.Length == 0) return;
        ChatMessages.Add(new ChatMessageVm { IsUser = true, Text = text });
        ChatMessages.Add(new ChatMessageVm { IsUser = false, Text = Loc.Instance["WidgetCatalog.Create.Reply"] });
        // Cleared through the property so the bound input box empties as well.
        Draft = "";
        Notify(nameof(HasChat));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
