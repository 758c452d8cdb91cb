using System.Windows;
using SimpleStart.ViewModels;

namespace SimpleStart;

/// <summary>
/// The widget catalog: the Subscribed, All, Community and Create tabs and the page that manages
/// one widget's instances, all driven by <see cref="WidgetCatalogViewModel.SelectedCategory"/>.
/// </summary>
public partial class WidgetCatalogWindow : Window
{
    public WidgetCatalogWindow()
    {
        InitializeComponent();
        DataContext = new WidgetCatalogViewModel();
    }
}
