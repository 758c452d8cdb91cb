using System.Diagnostics;
using System.Windows;
using SimpleStart.Services;

namespace SimpleStart;

/// <summary>
/// The window of <c>--update-run</c> mode, run from the %TEMP% copy of the app: downloads the
/// update with its progress, then hands over to the installer. With no update to fetch, or when
/// anything fails, it says so, starts the app again and ends this process.
/// </summary>
public partial class UpdateSplashWindow : Window
{
    readonly string? _appExePath;
    readonly Updater.UpdateInfo? _info;

    public UpdateSplashWindow(string? appExePath, Updater.UpdateInfo? info)
    {
        InitializeComponent();
        _appExePath = appExePath;
        _info = info;
        if (info != null) VersionText.Text = $"{Loc.Instance["Settings.About.Version"]} {info.Version}";
        else VersionText.Visibility = Visibility.Collapsed;
        Loaded += (_, _) => Run();
    }

    async void Run()
    {
        if (_info != null)
        {
            try
            {
                var progress = new Progress<double>(p =>
                {
                    Progress.IsIndeterminate = false;
                    Progress.Value = p;
                });
                var path = await Updater.DownloadAsync(_info, progress);
                Updater.InstallAndRestart(path);
                return;
            }
            catch { /* reported below */ }
        }

        StatusText.Text = Loc.Instance["Settings.About.UpdateFailed"];
        Progress.Visibility = Visibility.Collapsed;
        await Task.Delay(TimeSpan.FromSeconds(3)); // long enough to read
        if (!string.IsNullOrEmpty(_appExePath))
        {
            try { Process.Start(new ProcessStartInfo(_appExePath) { UseShellExecute = true }); } catch { }
        }
        Application.Current.Shutdown();
    }
}
