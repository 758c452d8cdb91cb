using System.ComponentModel;
using System.Windows.Input;

namespace SimpleStart.ViewModels;

/// <summary>
/// One colour swatch on the settings screen (accent or panel tint); its command hands the value
/// to the setter it was built with, and that setter refreshes the selection of every swatch.
/// </summary>
public sealed class AccentSwatch : INotifyPropertyChanged
{
    private bool _isSelected;

    public AccentSwatch(string name, string value, Action<string> apply)
    {
        Name = name;
        Value = value;
        SelectCommand = new RelayCommand(_ => apply(Value));
    }

    public string Name { get; }

    /// <summary>"#RRGGBB"; "" is the default tint.</summary>
    public string Value { get; }

    public ICommand SelectCommand { get; }

    public bool IsSelected => _isSelected;

    /// <summary>Marks this swatch selected when its value matches the current one, ignoring case.</summary>
    public void NotifySelection(string current)
    {
        var selected = string.Equals(Value, current, StringComparison.OrdinalIgnoreCase);
        if (_isSelected == selected) return;
        _isSelected = selected;
        Notify(nameof(IsSelected));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
