/*
 * Tests AccentSwatch. It marks itself selected when the current colour equals its value, ignoring
 * case. It raises PropertyChanged only when IsSelected actually changes, and its SelectCommand
 * passes its value to the callback it was given.
 */
using SimpleStart.ViewModels;

namespace SimpleStart.Tests;

[Collection("Serial")]
public class SwatchTests
{
    [Fact]
    public void Swatch_selects_case_insensitively_and_its_command_applies_its_value()
    {
        string? applied = null;
        var accent = new AccentSwatch("Blue", "#0E639C", v => applied = v);
        var tint = new AccentSwatch("Default", "", _ => { });
        var raised = 0;
        accent.PropertyChanged += (_, _) => raised++;

        accent.NotifySelection("#0e639c");
        accent.NotifySelection("#0E639C");
        tint.NotifySelection("#0E639C");
        Assert.True(accent.IsSelected);
        // The second matching call finds IsSelected already true, so only one notification is
        // raised.
        Assert.Equal(1, raised);
        Assert.False(tint.IsSelected);

        accent.SelectCommand.Execute(null);
        Assert.Equal("#0E639C", applied);
    }
}
