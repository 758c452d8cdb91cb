/*
 * Tests the JSON-backed widget documents and the widget pack manifest reader. CalendarDoc falls
 * back to defaults for missing or corrupt files, matches events by day with yearly repeats, and
 * keeps its data through a save and reload. NotesDoc keeps notes and the active index through a
 * round trip and migrates an older plain-text note. WidgetPack parses manifests with localized
 * texts and glyph validation, and loads folders of them. Each test works in a new temporary
 * directory, and these directories are not removed afterwards.
 */
using SimpleStart.Widgets;
using SimpleStart.Widgets.Packs;

namespace SimpleStart.Tests;

[Collection("Serial")]
public class CalendarDocTests
{
    /// <summary>
    /// Each call creates a new, uniquely named directory, so tests never see each other's files.
    /// </summary>
    private static string NewDir() => Directory.CreateTempSubdirectory("ss-cal-").FullName;

    [Fact]
    public void Missing_file_gives_the_reminder_type_and_no_events()
    {
        var doc = CalendarDoc.Load(Path.Combine(NewDir(), "widget-calendar.json"));

        Assert.NotNull(doc.TypeById("reminder"));
        Assert.Empty(doc.Events);
    }

    [Fact]
    public void Corrupt_file_loads_as_defaults()
    {
        string path = Path.Combine(NewDir(), "widget-calendar.json");
        // Truncated JSON: Load must absorb the parse failure and return the same defaults as a
        // missing file, including the built-in reminder type.
        File.WriteAllText(path, "{ \"Types\": [");

        Assert.NotNull(CalendarDoc.Load(path).TypeById("reminder"));
    }

    [Fact]
    public void EventsOn_repeats_yearly_types_on_later_years_and_orders_by_time_then_title()
    {
        var doc = CalendarDoc.Load(Path.Combine(NewDir(), "none.json"));
        // The yearly type makes the 2020 birthday appear on 5 March of later years, but not in
        // 2019, which is before its first date.
        doc.Types.Add(new CalEventType { Id = "bday", RepeatsYearly = true });
        var birthday = new CalEvent { Title = "Ada", TypeId = "bday", Date = "2020-03-05" };
        var late = new CalEvent { Title = "b", Date = "2024-03-05", Time = "14:00" };
        var early = new CalEvent { Title = "z", Date = "2024-03-05", Time = "09:30" };
        var sameTime = new CalEvent { Title = "a", Date = "2024-03-05", Time = "14:00" };
        var onceEarlier = new CalEvent { Title = "once", Date = "2023-03-05" };
        doc.Events.AddRange(new[] { late, birthday, early, sameTime, onceEarlier });

        // The 18:00 time of day still matches the 09:30 and 14:00 events, so matching uses only
        // the date. The two 14:00 events, "a" and "b", are ordered by title.
        var on = doc.EventsOn(new DateTime(2024, 3, 5, 18, 0, 0)).ToList();

        // All-day first, then by time, then by title; the stored objects themselves.
        Assert.Equal(new[] { birthday, early, sameTime, late }, on);
        Assert.Empty(doc.EventsOn(new DateTime(2019, 3, 5)));
        Assert.Single(doc.EventsOn(new DateTime(2023, 3, 5)), e => e.Title == "once");
    }

    [Fact]
    public void Save_and_load_round_trip_keeps_types_and_events()
    {
        // The "sub" folder does not exist yet, so Save has to create it.
        string path = Path.Combine(NewDir(), "sub", "widget-calendar.json");
        var doc = CalendarDoc.Load(path);
        doc.Types.Add(new CalEventType { Id = "t1", Name = "Work", Color = "#43A047", HasTimeRange = true });
        doc.Events.Add(new CalEvent { Title = "Standup", TypeId = "t1", Date = "2025-01-02", Time = "09:00", EndTime = "09:15" });

        doc.Save(path);
        var back = CalendarDoc.Load(path);

        Assert.True(back.TypeById("t1")!.HasTimeRange);
        var ev = Assert.Single(back.Events);
        // ParsedDate is derived from the Date string on load. The next assertion checks that it is
        // never written to the file.
        Assert.Equal(("Standup", "09:15", new DateTime(2025, 1, 2)), (ev.Title, ev.EndTime, ev.ParsedDate!.Value));
        Assert.DoesNotContain("ParsedDate", File.ReadAllText(path));
    }
}

[Collection("Serial")]
public class NotesDocTests
{
    [Fact]
    public void Round_trip_keeps_notes_and_active_index()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("ss-notes-").FullName, "widget-quicknotes.json");
        // ActiveIndex 1 refers to the second note, "B".
        var doc = new NotesDoc { ActiveIndex = 1 };
        doc.Notes.Add(new NoteEntry { Title = "A", Text = "one" });
        doc.Notes.Add(new NoteEntry { Title = "B", Text = "two", Color = "#FFCC00" });

        doc.Save(path);
        var back = NotesDoc.Load(path);

        Assert.Equal(1, back.ActiveIndex);
        Assert.Equal(new[] { "A", "B" }, back.Notes.Select(n => n.Title));
        Assert.Equal("#FFCC00", back.Notes[1].Color);
    }

    [Fact]
    public void Missing_json_migrates_the_old_text_note()
    {
        string dir = Directory.CreateTempSubdirectory("ss-notes-").FullName;
        // Only the old .txt file exists beside the JSON path. Load turns its text into a single
        // note titled "Note 1".
        File.WriteAllText(Path.Combine(dir, "widget-quicknotes.txt"), "old note");

        var doc = NotesDoc.Load(Path.Combine(dir, "widget-quicknotes.json"));

        var note = Assert.Single(doc.Notes);
        Assert.Equal(("Note 1", "old note"), (note.Title, note.Text));
    }
}

[Collection("Serial")]
public class WidgetPackTests
{
    /// <summary>
    /// The name has en and es entries, but the description has only es, which exercises the
    /// language fallbacks.
    /// </summary>
    private const string Manifest = """
        {
          "id": "hello",
          "name": { "en": "Hello", "es": "Hola" },
          "description": { "es": "Solo en español" },
          "glyph": "E706",
          "defaultSize": { "width": 300, "height": 200 },
          "allowMultiple": true,
          "content": { "type": "stack", "children": [ { "type": "text", "text": { "en": "Hi" }, "style": "primary" } ] }
        }
        """;

    [Fact]
    public void Manifest_reads_into_a_pack_with_prefixed_id_and_localized_texts()
    {
        var pack = WidgetPack.Parse(Manifest)!;

        Assert.Equal("pack:hello", pack.CatalogId);
        Assert.Equal("Hola", pack.DisplayName("es"));
        // A language with no entry ("de") falls back to en. The next assertion shows that the only
        // available text is used when en itself is missing.
        Assert.Equal("Hello", pack.DisplayName("de"));
        Assert.Equal("Solo en español", pack.DisplayDescription("en"));
        Assert.Equal(0xE706, pack.GlyphCode);
        Assert.Equal((300.0, 200.0), (pack.DefaultSize.Width, pack.DefaultSize.Height));
        Assert.True(pack.AllowMultiple);
        var text = Assert.Single(pack.Content!.Children);
        Assert.Equal("primary", text.StyleKind);
        Assert.Empty(text.Children);
    }

    [Theory]
    [InlineData("D800")]       // a surrogate
    [InlineData("110000")]     // past the last code point
    [InlineData("nope")]
    public void Invalid_glyph_falls_back_to_a_valid_code_point(string glyph)
    {
        // Whatever the bad glyph, the result must be a valid code point. With no name given,
        // DisplayName falls back to the id.
        var pack = WidgetPack.Parse("{ \"id\": \"g\", \"glyph\": \"" + glyph + "\" }")!;

        Assert.True(WidgetPack.IsValidCodePoint(pack.GlyphCode));
        Assert.Equal("g", pack.DisplayName("en"));
    }

    [Theory]
    [InlineData("{ \"id\": \"x\", \"content\": ")]
    [InlineData("{ \"name\": { \"en\": \"No id\" } }")]
    [InlineData("{ \"id\": \"a#b\" }")]
    [InlineData("null")]
    public void Broken_manifest_gives_no_pack(string json) => Assert.Null(WidgetPack.Parse(json));

    [Fact]
    public void LoadFolder_skips_broken_and_duplicate_manifests_and_follows_the_folder()
    {
        string dir = Directory.CreateTempSubdirectory("ss-packs-").FullName;
        File.WriteAllText(Path.Combine(dir, "a.json"), Manifest);
        File.WriteAllText(Path.Combine(dir, "b.json"), "{ broken");
        // This id differs from a.json's only in case, so it counts as a duplicate, and the test
        // expects only a.json's pack.
        File.WriteAllText(Path.Combine(dir, "c.json"), "{ \"id\": \"HELLO\" }");

        Assert.Equal(new[] { "pack:hello" }, WidgetPack.LoadFolder(dir).Select(p => p.CatalogId));

        File.Delete(Path.Combine(dir, "a.json"));
        File.WriteAllText(Path.Combine(dir, "d.json"), "{ \"id\": \"clock\" }");
        // Once a.json is gone, the upper-case id loads, so each call re-reads the folder. A folder
        // that does not exist gives an empty result rather than an error.
        Assert.Equal(new[] { "pack:HELLO", "pack:clock" }, WidgetPack.LoadFolder(dir).Select(p => p.CatalogId));
        Assert.Empty(WidgetPack.LoadFolder(Path.Combine(dir, "missing")));
    }
}
