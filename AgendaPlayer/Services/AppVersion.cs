using System;
using System.Reflection;

namespace AgendaPlayer.Services;

/// <summary>The running player's version and the comparison of manifest versions.</summary>
internal static class AppVersion
{
    /// <summary>Major.minor.build of the player assembly, as the update manifest writes it.</summary>
    public static string Number { get; } = Format(typeof(AppVersion).Assembly.GetName().Version ?? new Version(1, 0, 0));

    /// <summary>The running version as shown to the user.</summary>
    public static string Short => Display(Number);

    /// <summary>A version for display: "1.4.0" shows as "1.4", an unreadable text stays as it is.</summary>
    public static string Display(string version)
    {
        if (!TryParse(version, out var v)) return version.Trim();
        return v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
    }

    /// <summary>True when <paramref name="candidate"/> is a later version than <paramref name="current"/>.</summary>
    public static bool IsNewerThan(string candidate, string current) =>
        TryParse(candidate, out var a) && TryParse(current, out var b) && a > b;

    private static string Format(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

    // "v1.2", "1.2.3-beta" and "1.2.3+build" read as 1.2 and 1.2.3; missing parts count as 0.
    private static bool TryParse(string? text, out Version version)
    {
        var core = (text ?? "").Trim().TrimStart('v', 'V').Split('-', '+', ' ')[0];
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var parsed))
        {
            version = new Version();
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
