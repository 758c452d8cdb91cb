using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

public sealed class AudioOutputDescriptor : IWidget
{
    public string Id => AudioOutputWidget.WidgetIdConst;
    public string NameKey => "Widget.AudioOutput.Name";
    public string DescKey => "Widget.AudioOutput.Desc";
    public int GlyphCode => 0xE7F5;
    public Size DefaultSize => new(280, 200);
    public WidgetBase CreateView() => new AudioOutputWidget();
}

/// <summary>
/// Lists the active playback devices with the default one marked; clicking a device makes it the
/// default output for every role.
/// </summary>
public sealed class AudioOutputWidget : WidgetBase
{
    public const string WidgetIdConst = "audiooutput";
    public override string Title => Loc.Instance["Widget.AudioOutput.Name"];

    private readonly StackPanel _list = new();
    private MMDeviceEnumerator? _enumerator;
    private MMDeviceNotificationClient? _notifications;

    public AudioOutputWidget()
    {
        WidgetId = WidgetIdConst;
        Content = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public override void OnShown()
    {
        // A live enumerator means the widget is already shown, so repeated calls do nothing.
        if (_enumerator != null) return;
        try
        {
            _enumerator = new MMDeviceEnumerator();
            // Created on the UI thread, so the events arrive there too.
            _notifications = _enumerator.CreateNotificationClient();
            _notifications.DeviceAdded += (_, _) => Refresh();
            _notifications.DeviceRemoved += (_, _) => Refresh();
            _notifications.DeviceStateChanged += (_, _) => Refresh();
            // One default change raises this once per role; only the role shown here rebuilds.
            _notifications.DefaultDeviceChanged += (_, e) =>
            {
                if (e.Flow == DataFlow.Render && e.Role == Role.Multimedia) Refresh();
            };
        }
        catch { }
        Refresh();
    }

    public override void OnHidden() => Release();

    public override void OnClosed() => Release();

    /// <summary>Ends the device notifications; the next OnShown lists the devices afresh.</summary>
    private void Release()
    {
        _notifications?.Dispose();
        _notifications = null;
        _enumerator?.Dispose();
        _enumerator = null;
    }

    private void Refresh()
    {
        _list.Children.Clear();
        if (_enumerator == null) return;
        // Read into plain pairs first, so every device wrapper is released before the rows exist.
        var devices = new List<(string Id, string Name)>();
        string? defaultId = null;
        try
        {
            if (_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                using (var d = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                    defaultId = d.ID;
            using var all = _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in all)
                using (device)
                    devices.Add((device.ID, device.FriendlyName));
        }
        catch { }
        foreach (var (id, name) in devices)
            _list.Children.Add(DeviceRow(id, name, id == defaultId));
    }

    private Button DeviceRow(string id, string name, bool isDefault)
    {
        var mark = new TextBlock
        {
            // CheckMark glyph on the default device; the others keep the space so names line up.
            Text = isDefault ? "\uE73E" : "",
            FontFamily = WidgetKit.IconFont,
            Width = 22,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mark.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        var label = new TextBlock
        {
            Text = name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = isDefault ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(label);

        var b = new Button
        {
            Content = row,
            Style = (Style)Application.Current.FindResource("DialogButtonWidget"),
            Height = 32, Margin = new Thickness(0, 0, 0, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ToolTip = name,
        };
        b.Click += (_, _) => MakeDefault(id);
        return b;
    }

    private void MakeDefault(string id)
    {
        try
        {
            var config = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                    Marshal.ThrowExceptionForHR(config.SetDefaultEndpoint(id, role));
            }
            finally { Marshal.ReleaseComObject(config); }
        }
        catch { }
        // The notification refreshes too; this covers a widget whose notifications failed to register.
        Refresh();
    }

    /// <summary>The Windows policy-config object (undocumented; present since Windows 7).</summary>
    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient { }

    /// <summary>
    /// Only SetDefaultEndpoint is called; the methods before it hold their places in the table,
    /// so their parameters are left as plain pointers.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat(nint a, nint b);
        [PreserveSig] int GetDeviceFormat(nint a, int b, nint c);
        [PreserveSig] int ResetDeviceFormat(nint a);
        [PreserveSig] int SetDeviceFormat(nint a, nint b, nint c);
        [PreserveSig] int GetProcessingPeriod(nint a, int b, nint c, nint d);
        [PreserveSig] int SetProcessingPeriod(nint a, nint b);
        [PreserveSig] int GetShareMode(nint a, nint b);
        [PreserveSig] int SetShareMode(nint a, nint b);
        [PreserveSig] int GetPropertyValue(nint a, nint b, nint c);
        [PreserveSig] int SetPropertyValue(nint a, nint b, nint c);
        /// <summary>Role values match NAudio's Role (eConsole 0, eMultimedia 1, eCommunications 2).</summary>
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
        [PreserveSig] int SetEndpointVisibility(nint a, int b);
    }
}
