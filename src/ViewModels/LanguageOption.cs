using System.ComponentModel;

namespace SimpleStart.ViewModels;

/// <summary>
/// One language on the settings screen; selecting it switches the app's language through the
/// owning view model.
/// </summary>
public sealed class LanguageOption : INotifyPropertyChanged
{
    private readonly string _code;
    private readonly SettingsViewModel _owner;
    private bool _isSelected;

    public LanguageOption(string code, string name, SettingsViewModel owner)
    {
        _code = code;
        Name = name;
        _owner = owner;
    }

    public string Name { get; }

    /// <summary>
    /// Only a selection acts; the owner then calls NotifySelection on every option, which clears
    /// the previous one.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (value) _owner.SetLanguage(_code); }
    }

    /// <summary>Marks this option selected when its code matches the current one, ignoring case.</summary>
    public void NotifySelection(string current)
    {
        var selected = string.Equals(_code, current, StringComparison.OrdinalIgnoreCase);
        if (_isSelected == selected) return;
        _isSelected = selected;
        Notify(nameof(IsSelected));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
