/*
 * Describes the quick notes widget to the host through IWidget and keeps a small global list of
 * recently chosen custom note colours. NotesColorPrefs is read with Load, changed with Push and
 * written back with Save, all against one JSON file in the shared widget data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SimpleStart.Widgets;

/// <summary> Quick Notes: several titled notes, each with an optional colour. </summary>
public sealed class QuickNotesDescriptor : IWidget
{
    public string Id => "quicknotes";
    public string NameKey => "Widget.QuickNotes.Name";
    public string DescKey => "Widget.QuickNotes.Desc";
    public int GlyphCode => 0xe70b;
    public Size DefaultSize => new(300, 360);
    public bool AllowMultiple => true;
    public WidgetBase CreateView() => new QuickNotesWidget();
}

/// <summary> Last-3 custom colour swatches, persisted globally. </summary>
public sealed class NotesColorPrefs
{
    public List<string> Custom { get; set; } = new();

    private static string PrefsPath => Path.Combine(WidgetKit.DataDir, "widget-quicknotes-colors.json");

    public static NotesColorPrefs Load()
    {
        try
        {
            // A missing file, an unreadable file or JSON that deserialises to null all yield empty
            // prefs.
            if (File.Exists(PrefsPath))
                return JsonSerializer.Deserialize<NotesColorPrefs>(File.ReadAllText(PrefsPath)) ?? new();
        }
        catch { }
        return new();
    }

    public void Push(string hex)
    {
        // Dropping a case-insensitive match before appending moves a reused colour to the end, so
        // the oldest is at index 0; with [A,B,C], pushing D gives four items and the loop drops A,
        // leaving [B,C,D].
        Custom.RemoveAll(c => string.Equals(c, hex, StringComparison.OrdinalIgnoreCase));
        Custom.Add(hex);
        while (Custom.Count > 3) Custom.RemoveAt(0);
    }

    public void Save()
    {
        try
        {
            // Any I/O or serialisation failure is swallowed, so the colours simply stay unsaved.
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
            File.WriteAllText(PrefsPath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
