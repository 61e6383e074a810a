using System;
using System.Windows;

namespace AgendaPlayer.Services;

/// <summary>Switches the brush dictionary (Themes/Theme.*.xaml) merged into the application.</summary>
public static class ThemeService
{
    public const string Dark = "dark";
    public const string Light = "light";

    /// <summary>Any unknown, null or empty id maps to the dark theme.</summary>
    public static string Normalize(string? id) => id == Light ? Light : Dark;

    public static void Apply(string? themeId)
    {
        var app = Application.Current;
        if (app == null) return;

        var next = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/Theme.{Normalize(themeId)}.xaml", UriKind.Absolute)
        };
        // Replaced in place, so dictionaries merged after the theme keep overriding it.
        var merged = app.Resources.MergedDictionaries;
        for (var i = 0; i < merged.Count; i++)
        {
            if (!merged[i].Contains("BgBrush")) continue;
            merged[i] = next;
            return;
        }

        merged.Add(next);
    }
}
