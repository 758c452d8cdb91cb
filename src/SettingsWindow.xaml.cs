using System.Windows;
using SimpleStart.ViewModels;

namespace SimpleStart;

/// <summary>
/// The settings window: a category list on the left and one page per
/// <see cref="SettingsViewModel.SelectedCategory"/>; every edit is live through the view model.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm = new();

    public SettingsWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // The view model listens to a static event until it is detached.
        Closed += (_, _) => _vm.Detach();
    }

    private void ReloadPacks_Click(object sender, RoutedEventArgs e) => _vm.ReloadWidgetPacks();

    private void SnapEditor_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).OpenSnapEditor();
}
