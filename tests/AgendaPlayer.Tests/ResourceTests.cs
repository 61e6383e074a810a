/*
 * Scans the AgendaPlayer sources for Loc keys used as C# strings or as XAML DynamicResource
 * references. Each key must exist in the English strings file. The Arabic, Turkish and German
 * files must hold exactly the English key set, no more and no fewer.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace AgendaPlayer.Tests;

public sealed class ResourceTests
{
    /// <summary>
    /// Five levels up from the test output folder is where the AgendaPlayer project folder is
    /// expected to sit.
    /// </summary>
    private static readonly string Src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../AgendaPlayer"));

    private static HashSet<string> Keys(string file) =>
        XDocument.Load(file).Root!.Elements()
            .Select(e => (string)e.Attribute(XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml"))!)
            .ToHashSet();

    [Fact]
    public void EveryLanguageHoldsEveryKeyTheCodeUses()
    {
        // && binds tighter than ||, so the Strings. exclusion applies only to .xaml files. The
        // first regex group catches C# strings and the second catches XAML references.
        var used = Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml") && !f.Contains("Strings."))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"Loc\\.([A-Za-z0-9]+)\"|DynamicResource (Loc\\.[A-Za-z0-9]+)").Select(m =>
                m.Groups[1].Success ? "Loc." + m.Groups[1].Value : m.Groups[2].Value))
            .ToHashSet();
        var english = Keys(Path.Combine(Src, "Resources", "Strings.en.xaml"));

        Assert.Empty(used.Except(english));
        foreach (var lang in new[] { "ar", "tr", "de" })
            Assert.Equal(english.Order(), Keys(Path.Combine(Src, "Resources", $"Strings.{lang}.xaml")).Order());
    }
}
