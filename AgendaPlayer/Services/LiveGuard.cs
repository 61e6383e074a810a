using System;
using System.Windows.Media;
using LibVLCSharp.Shared;

namespace AgendaPlayer.Services;

/// <summary>
/// حارس البث المباشر — محرّك واحد مشترك (VLC) لكل أنواع القنوات.
///   0 — LIVE الكلاسيكي (العيش على الحافّة، تأخير محرّكي صغير)
///   1 — مستقر: تأخير مُعتمد مسبقاً (15 ث) يمتصّ التقطيع فوق الإنترنت المتغير
///   2 — قوي: تأخير أكبر (دقيقة) لشبكات/مودمات سيّئة
///   3 — حماية قصوى: تأخير 3 دقائق — أبطأ إقلاعاً (يعرض تحميلاً)، وأبعد عن الانقطاع
/// </summary>
internal static class LiveGuard
{
    /// <summary>توقيت كل حصن: (caching بالمللي ثانية، الوصف).</summary>
    public static readonly (int cachingMs, string label)[] Levels =
    {
        (1800,  "عادي — بدون تأخير إضافي"),
        (15000, "مستقر — تأخير 15 ثانية"),
        (60000, "قوي — تأخير دقيقة"),
        (180000, "حماية 3 دقائق — أفضل ضد التقطيع")
    };

    public static int Count => Levels.Length;

    /// <summary>
    /// Every public lookup goes through this, so any int is safe as an index: -5 maps to 0 and 9
    /// maps to 3.
    /// </summary>
    public static int Clamp(int level) => Math.Clamp(level, 0, Levels.Length - 1);

    /// <summary>هل الحارس مُفعّل فعلياً؟</summary>
    public static bool IsOn(int level) => Clamp(level) > 0;

    /// <summary>مؤقّت التخزين بالمللي ثانية للحصن المعطى.</summary>
    public static int CachingMs(int level) => Levels[Clamp(level)].cachingMs;

    /// <summary>
    /// The switch arms must cover 1 to Count-1; a new entry in Levels without a new arm falls back
    /// to the level 0 text.
    /// </summary>
    public static string Label(int level) => Clamp(level) switch
    {
        1 => Loc.T("Loc.GuardStable"),
        2 => Loc.T("Loc.GuardStrong"),
        3 => Loc.T("Loc.GuardMax"),
        _ => Loc.T("Loc.GuardOff"),
    };

    public static string ToolTip(int level) => Clamp(level) switch
    {
        1 => Loc.T("Loc.GuardTip1"),
        2 => Loc.T("Loc.GuardTip2"),
        3 => Loc.T("Loc.GuardTip3"),
        _ => Loc.T("Loc.GuardTip0"),
    };

    /// <summary>نص شريط التحميل للحصن — فوري يشرح سبب ضرورة الانتظار.</summary>
    public static string LoadingText(int level) => Clamp(level) switch
    {
        3 => Loc.T("Loc.GuardLoad3"),
        2 => Loc.T("Loc.GuardLoad2"),
        1 => Loc.T("Loc.GuardLoad1"),
        _ => "",
    };

    /// <summary>
    /// شريحة العرض — الشارة واللون وعدد خلايا الإشارة كلها مبنية على الحصن نفسه.
    /// </summary>
    public static LiveGuardChrome Chrome(int level) => Clamp(level) switch
    {
        1 => new LiveGuardChrome
        {
            Badge = Loc.T("Loc.GuardBadge1"),
            Color = Color.FromRgb(0xF5, 0x9E, 0x0B),
            SignalBars = 1
        },
        2 => new LiveGuardChrome
        {
            Badge = Loc.T("Loc.GuardBadge2"),
            Color = Color.FromRgb(0x10, 0xB9, 0x81),
            SignalBars = 2
        },
        3 => new LiveGuardChrome
        {
            Badge = Loc.T("Loc.GuardBadge3"),
            Color = Color.FromRgb(0x0E, 0xA5, 0xE9),
            SignalBars = 3
        },
        _ => new LiveGuardChrome
        {
            Badge = "LIVE",
            Color = Color.FromRgb(0xEF, 0x44, 0x44),
            SignalBars = 0,
            LiveMark = true
        },
    };

    /// <summary>تهيئة خيارات الـ Media على محرّك LibVLC.</summary>
    public static void Apply(Media media, int level, bool live, bool local, bool timeshift = false)
    {
        // Timeshift playback reads a local rolling playlist, so a short fixed 2500 ms cache is
        // used instead of the level's delay; returning early keeps the guard options from being
        // added on top.
        if (timeshift)
        {
            media.AddOption(":file-caching=2500");
            media.AddOption(":live-caching=2500");
            media.AddOption(":network-caching=2500");
            media.AddOption(":clock-synchro=0");
            media.AddOption(":clock-jitter=0");
            return;
        }
        // Local files get no caching or reconnect options at all.
        if (local) return;
        // Non-live network media always uses 1800 ms, the same as level 0, whatever level is
        // passed.
        int cachingMs = live ? CachingMs(level) : 1800;
        media.AddOption($":network-caching={cachingMs}");
        media.AddOption($":live-caching={cachingMs}");
        // Reconnect and clock options are added only for live media with level 1 to 3; level 0
        // live media gets just the two caching values.
        if (live && IsOn(level))
        {
            media.AddOption(":http-reconnect");
            // استعادة الساعة إذا شذّت بسبب الاهتزاز
            media.AddOption(":clock-synchro=0");
            media.AddOption(":clock-jitter=0");
        }
    }
}
