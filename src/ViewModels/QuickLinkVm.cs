/*
 * Holds one quick-link button: a key, a tooltip, a command, and an icon code point that Glyph
 * turns into a string.
 */
using System.Windows.Input;

namespace SimpleStart.ViewModels;

public sealed class QuickLinkVm
{
    public int GlyphCode  { get; init; }
    public string Glyph   => char.ConvertFromUtf32(GlyphCode);
    public string Key     { get; init; } = "";
    public string Tooltip { get; init; } = "";
    public ICommand Command { get; init; }
}
