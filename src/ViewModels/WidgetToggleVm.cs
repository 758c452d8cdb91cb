/*
 * Presents one widget for an on/off list. Its name and description are taken as raw text for pack
 * widgets and looked up through Loc otherwise. It also offers lowercase search text and an Enabled
 * flag kept in App.Widgets.
 */
using System.ComponentModel;
using SimpleStart.Services;
using SimpleStart.Widgets;
using SimpleStart.Widgets.Packs;

namespace SimpleStart.ViewModels;

/// <summary>A widget's on/off state and localized catalog text.</summary>
public sealed class WidgetToggleVm : INotifyPropertyChanged
{
    private readonly IWidget _widget;

    public WidgetToggleVm(IWidget widget)
    {
        _widget = widget;
    }

    private bool IsPack => _widget is PackWidgetDescriptor;
    public string Name => IsPack ? _widget.NameKey : Loc.Instance[_widget.NameKey];
    public string Description => IsPack ? _widget.DescKey : Loc.Instance[_widget.DescKey];
    public string Glyph => char.ConvertFromUtf32(_widget.GlyphCode);
    /// <summary>
    /// Recomputed on every read, so after a language change it uses the current translated text.
    /// </summary>
    public string SearchText => (Name + " " + Description).ToLowerInvariant();

    /// <summary>Whether the widget is switched on.</summary>
    public bool Enabled
    {
        get => App.Widgets.IsEnabled(_widget.Id);
        set
        {
            // Reads the store directly, skipping the write and the notification when the value is
            // unchanged.
            if (App.Widgets.IsEnabled(_widget.Id) == value) return;
            App.Widgets.SetEnabled(_widget.Id, value);
            Notify(nameof(Enabled));
        }
    }

    /// <summary>
    /// An empty property name tells bindings that every property has changed.
    /// </summary>
    public void RefreshTexts() => Notify(string.Empty);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
