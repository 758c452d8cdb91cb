using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>A kind of calendar event: its colour and whether it repeats every year.</summary>
public sealed class CalEventType
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"#RRGGBB".</summary>
    public string Color { get; set; } = "#1E88E5";
    /// <summary>Events of this type show on the same month and day of every later year.</summary>
    public bool RepeatsYearly { get; set; }
    /// <summary>Events of this type have an end time besides the start time.</summary>
    public bool HasTimeRange { get; set; }
}

/// <summary>One calendar event.</summary>
public sealed class CalEvent
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string TypeId { get; set; } = "reminder";
    /// <summary>"yyyy-MM-dd".</summary>
    public string Date { get; set; } = "";
    /// <summary>"HH:mm", or null for an all-day event.</summary>
    public string? Time { get; set; }
    /// <summary>"HH:mm", or null.</summary>
    public string? EndTime { get; set; }

    /// <summary><see cref="Date"/> read as a date; null when it does not parse.</summary>
    [JsonIgnore]
    public DateTime? ParsedDate =>
        DateTime.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
}

/// <summary>The calendar widget's event types and events, saved as one JSON file.</summary>
public sealed class CalendarDoc
{
    public List<CalEventType> Types { get; set; } = new();
    public List<CalEvent> Events { get; set; } = new();

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>The built-in type a new calendar starts with.</summary>
    private static List<CalEventType> DefaultTypes() => new()
    {
        new() { Id = "reminder", Name = Loc.Instance["Cal.Reminder"], Color = "#1E88E5" },
    };

    /// <summary>Never throws: a missing or unreadable file gives a calendar with the default types.</summary>
    public static CalendarDoc Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var d = JsonSerializer.Deserialize<CalendarDoc>(File.ReadAllText(path), JsonOpts);
                if (d != null)
                {
                    // A file written as "Types": null still loads as empty lists.
                    d.Types ??= new();
                    d.Events ??= new();
                    return d;
                }
            }
        }
        catch { /* corrupt → defaults */ }
        return new CalendarDoc { Types = DefaultTypes() };
    }

    /// <summary>Errors reach the caller, which keeps its changes and tries again later.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    }

    public CalEventType? TypeById(string id) => Types.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// The stored events on this day, so callers can edit or remove them, ordered by time (all-day
    /// first) and then title. An event of a yearly type also shows on the same month and day of
    /// every later year.
    /// </summary>
    public IEnumerable<CalEvent> EventsOn(DateTime day)
    {
        day = day.Date;
        return Events
            .Where(e => e.ParsedDate is DateTime d
                        && (d == day
                            || (TypeById(e.TypeId)?.RepeatsYearly == true
                                && d.Year < day.Year && d.Month == day.Month && d.Day == day.Day)))
            .OrderBy(e => e.Time ?? "", StringComparer.Ordinal)
            .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
