/*
 * Checks, by searching the source text, that every resource key the code asks for is defined where
 * it can be found, and that the brushes ThemeService tints exist as solid colours in both themes.
 * Definitions come from x:Key attributes and from ThemeService's assignments into Resources. Uses
 * come from FindResource and SetResourceReference calls and from resource markup extensions.
 */
using System.Text.RegularExpressions;

namespace SimpleStart.Tests;

[Collection("Serial")]
public class ResourceKeyTests
{
    private static readonly string Src = Path.Combine(TestEnv.RepoRoot, "src");

    private static string Read(params string[] parts) => File.ReadAllText(Path.Combine([Src, .. parts]));

    private static HashSet<string> Keys(string xaml) =>
        Regex.Matches(xaml, "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet();

    /// <summary>
    /// Returns every double-quoted run. FindResource("Panel.Bg") yields Panel.Bg, and a call that
    /// passes a variable yields nothing and is not checked.
    /// </summary>
    private static IEnumerable<string> Literals(string text) =>
        Regex.Matches(text, "\"([^\"]+)\"").Select(m => m.Groups[1].Value);

    [Fact]
    public void Every_key_the_code_looks_up_is_in_App_or_in_both_themes()
    {
        var defined = Keys(Read("App.xaml"));
        // A theme key counts only if both Light.xaml and Dark.xaml define it.
        defined.UnionWith(Keys(Read("Themes", "Light.xaml")).Intersect(Keys(Read("Themes", "Dark.xaml"))));
        // ThemeService writes the accent brushes into Application.Resources at startup.
        defined.UnionWith(Regex.Matches(Read("Services", "ThemeService.cs"), "Resources\\[\"([^\"]+)\"\\]\\s*=")
            .Select(m => m.Groups[1].Value));

        // Captures the argument list of a call with no nested parentheses; a call like
        // FindResource(Key(x)) is not matched.
        var call = new Regex("(?:FindResource|SetResourceReference)\\(([^()]*)\\)");
        // Matches forms such as {DynamicResource Panel.Bg} and {StaticResource
        // ResourceKey=Panel.Bg}.
        var markup = new Regex("\\{(?:DynamicResource|StaticResource)\\s+(?:ResourceKey=)?([^\\s{}]+)\\}");
        var missing = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")))
        {
            var text = File.ReadAllText(file);
            var used = file.EndsWith(".xaml")
                ? markup.Matches(text).Select(m => m.Groups[1].Value)
                : call.Matches(text).SelectMany(m => Literals(m.Groups[1].Value));
            // A window's own resources: keys of X.xaml count for X.xaml, X.xaml.cs and X.cs.
            var own = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileName(file).Split('.')[0] + ".xaml");
            // For Views/Main.xaml.cs the name before the first dot gives Views/Main.xaml; with no
            // such file, no local keys apply.
            var local = File.Exists(own) ? Keys(File.ReadAllText(own)) : [];
            foreach (var key in used.Where(k => !defined.Contains(k) && !local.Contains(k)))
                missing.Add($"{key} ({Path.GetRelativePath(Src, file)})");
        }
        Assert.Empty(missing.Distinct());
    }

    [Fact]
    public void Tintable_brushes_are_solid_colours_in_both_themes_and_not_in_App()
    {
        // Takes the text between the brackets of the TintKeys = [ ... ] initializer and keeps its
        // quoted strings.
        var tintKeys = Literals(Regex.Match(Read("Services", "ThemeService.cs"), "TintKeys =\\s*\\[([^\\]]*)\\]").Groups[1].Value)
            .ToList();
        // Exactly seven keys must be found; a changed initializer shape would show here as a wrong
        // count.
        Assert.Equal(7, tintKeys.Count);
        var app = Keys(Read("App.xaml"));
        foreach (var theme in new[] { "Light.xaml", "Dark.xaml" })
        {
            var text = Read("Themes", theme);
            foreach (var key in tintKeys)
                Assert.Matches($"<SolidColorBrush x:Key=\"{Regex.Escape(key)}\"", text);
            // Each theme must also define Shadow.Color as a Color element.
            Assert.Matches("<Color x:Key=\"Shadow.Color\"", text);
        }
        // No tint key may be defined in App.xaml.
        Assert.DoesNotContain(tintKeys, app.Contains);
    }
}
