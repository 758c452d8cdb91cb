/*
 * Keeps the notes widget's notes in one indented JSON file. Load never throws: a missing or
 * unreadable file, or one holding no notes, gives a single note whose text comes from an older
 * plain-text file beside it when that can be read. Save creates the folder first and lets write
 * errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SimpleStart.Widgets;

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
                // A file whose Notes is empty or null falls through, so Load always returns at
                // least one note.
                if (d?.Notes is { Count: > 0 }) return d;
            }
        }
        catch { }
        // Migrate the old single-note text file if present.
        var doc = new NotesDoc();
        // Stays empty when the older file is missing or unreadable, which leaves the first note
        // blank.
        string migrated = "";
        try
        {
            string old = Path.Combine(Path.GetDirectoryName(path)!, "widget-quicknotes.txt");
            if (File.Exists(old)) migrated = File.ReadAllText(old);
        }
        catch { }
        doc.Notes.Add(new NoteEntry { Title = "Note 1", Text = migrated });
        return doc;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
