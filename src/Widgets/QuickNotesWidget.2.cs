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

public sealed class NoteEntry
{
    public string Title { get; set; } = "Note 1";
    public string Text { get; set; } = "";
    public string? Color { get; set; }
}

public sealed class NotesDoc
{
    public List<NoteEntry> Notes { get; set; } = new();
    public int ActiveIndex { get; set; }

    public static NotesDoc Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var d = JsonSerializer.Deserialize<NotesDoc>(File.ReadAllText(path));
                // A file that parses but holds no notes is treated like a missing one, so the
                // widget always starts with at least one note.
                if (d?.Notes is { Count: > 0 }) return d;
            }
        }
        catch { }
        // Migrate the old single-note text file if present.
        var doc = new NotesDoc();
        string migrated = "";
        try
        {
            // The old text file is looked for in the same folder as the notes file; any read
            // failure just leaves the first note empty.
            string old = Path.Combine(Path.GetDirectoryName(path)!, "widget-quicknotes.txt");
            if (File.Exists(old)) migrated = File.ReadAllText(old);
        }
        catch { }
        doc.Notes.Add(new NoteEntry { Title = "Note 1", Text = migrated });
        return doc;
    }

    public void Save(string path)
    {
        // Unlike the colour prefs, errors here are not caught and reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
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
            if (File.Exists(PrefsPath))
                return JsonSerializer.Deserialize<NotesColorPrefs>(File.ReadAllText(PrefsPath)) ?? new();
        }
        catch { }
        return new();
    }

    public void Push(string hex)
    {
        // Removing a case-insensitive match first moves a reused colour to the end instead of
        // storing it twice.
        Custom.RemoveAll(c => string.Equals(c, hex, StringComparison.OrdinalIgnoreCase));
        Custom.Add(hex);
        while (Custom.Count > 3) Custom.RemoveAt(0);
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
            // Failures are swallowed, so a lost swatch list never interrupts editing.
            File.WriteAllText(PrefsPath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
