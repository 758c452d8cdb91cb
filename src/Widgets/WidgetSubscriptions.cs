using System;
using System.Linq;
using SimpleStart.Models;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>
/// Which known widgets the user keeps "subscribed". Every widget is subscribed
/// unless its type id is in the unsubscribed list.
/// </summary>
public static class WidgetSubscriptions
{
    private static AppSettings S => SettingsService.Instance.Current;

    /// <summary>
    /// Absent from the list means subscribed, so new widget types default to subscribed.
    /// </summary>
    public static bool IsSubscribed(string typeId) =>
        !S.UnsubscribedWidgets.Contains(typeId, StringComparer.OrdinalIgnoreCase);

    public static void Set(string typeId, bool subscribed)
    {
        var list = S.UnsubscribedWidgets;
        bool has = list.Contains(typeId, StringComparer.OrdinalIgnoreCase);
        // Calls that wouldn't change the list return early without saving or raising Changed.
        if (subscribed && has)
        {
            list.RemoveAll(x => string.Equals(x, typeId, StringComparison.OrdinalIgnoreCase));
        }
        else if (!subscribed && !has)
        {
            list.Add(typeId);
            // Resubscribing doesn't turn the widget back on; only unsubscribing changes enabled
            // state.
            App.Widgets.SetEnabled(typeId, false); // unsubscribing turns it off
        }
        else return;
        SettingsService.Instance.Save();
        Changed?.Invoke();
    }

    public static event System.Action? Changed;
}
