using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using AgendaPlayer.Controls;

namespace AgendaPlayer.Services;

public static class Loc
{
    public const string Arabic = "ar";
    public const string English = "en";
    public const string Turkish = "tr";
    public const string German = "de";
    public static readonly (string code, string name)[] Languages =
        { (Arabic, "العربية"), (English, "English"), (Turkish, "Türkçe"), (German, "Deutsch") };

    public static string Current { get; private set; } = Arabic;
    public static bool IsRtl => Current == Arabic;
    public static FlowDirection Flow => IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public static event EventHandler Changed;

    /// <summary>
    /// Any unknown, null or empty id maps to Arabic.
    /// </summary>
    public static string Normalize(string id) =>
        id is English or Turkish or German ? id : Arabic;

    /// <summary>تبديل اللغة واتجاه النص (يُستدعى دائماً من واجهة المستخدم).</summary>
    public static void Apply(string id)
    {
        var next = Normalize(id);
        Current = next;

        // لغة خيوط الخلفية أيضاً (التنسيقات على مستوى الخيط)
        try
        {
            // Default cultures reach only threads that have not set their own culture.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = Culture(next);
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = Culture(next);
        }
        catch { }

        var app = Application.Current;
        if (app == null) return;

        var newDict = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Resources/Strings.{next}.xaml", UriKind.Absolute)
        };

        // استبدال قاموس اللغة في مكانه داخل MergedDictionaries — الترتيب يبقى كما هو
        // (أنماط النوافذ يجب أن تبقى بعد القواميس وإلا ضاع كل التنسيق).
        var merged = app.Resources.MergedDictionaries;
        // Replacing in place keeps the dictionary's position, so styles merged after it still
        // override it.
        if (_currentDict != null && merged.Contains(_currentDict))
        {
            // القاموس النشط الحالي موجود: استبدل في مكانه
            var i = merged.IndexOf(_currentDict);
            merged[i] = newDict;
        }
        else
        {
            // ابحث عن قاموس لغوي (فيه مفتاح Loc.LanguageId) حتى لو كان _currentDict null
            ResourceDictionary langDict = null;
            foreach (var d in merged)
            {
                // Detects a language dictionary loaded from XAML before Apply first ran.
                if (d.Contains("Loc.LanguageId"))
                {
                    langDict = d;
                    break;
                }
            }

            if (langDict != null)
            {
                var i = merged.IndexOf(langDict);
                merged[i] = newDict;
            }
            else
            {
                // With no language dictionary at all, inserting at 0 puts it before every other
                // merged dictionary.
                merged.Insert(0, newDict);
            }
        }
        _currentDict = newDict;

        // خريطة نصوص للقراءة من أي خيط
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in newDict.Keys)
        {
            // Only string values are copied, so T from other threads sees text entries only.
            if (key is string k && newDict[k] is string s) map[k] = s;
        }
        // A new map is assigned whole; readers on other threads see either the old map or the new
        // one, never one half-filled.
        _strings = map;

        app.Resources["AppFlowDirection"] = Flow;
        foreach (Window w in app.Windows) ApplyWindowFlow(w);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>يضبط اتجاه النافذة: نافذة PiP تُترك كما هي، والنافذة الرئيسية دائماً من اليسار لليمين.</summary>
    public static void ApplyWindowFlow(Window window)
    {
        if (window is PipWindow) return;
        // The main window stays left-to-right in every language; PiP windows keep whatever
        // direction they have.
        window.FlowDirection = window is MainWindow ? FlowDirection.LeftToRight : Flow;
    }

    /// <summary>يحل مفتاح نص (آمن من أي خيط عمل).</summary>
    public static string T(string key)
    {
        var app = Application.Current;
        // Resource lookups are only made on the UI thread; other threads use the _strings copy.
        if (app != null && app.Dispatcher.CheckAccess())
        {
            // أولاً من موارد التطبيق، وإلا من قاموس اللغة الحالي مباشرة.
            if (app.TryFindResource(key) is string s) return s;
            if (_currentDict != null && _currentDict[key] is string d) return d;
            // A missing key returns the key itself, never null.
            return key;
        }
        // من أي خيط آخر: من الخريطة المنسوخة
        return _strings.TryGetValue(key, out var v) ? v : key;
    }

    public static string T(string key, params object[] args)
    {
        var fmt = T(key);
        // A translation whose placeholders do not match args is returned unformatted rather than
        // throwing.
        try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, fmt, args); }
        catch (FormatException) { return fmt; }
    }

    private static volatile Dictionary<string, string> _strings =
        new(StringComparer.Ordinal);

    /// <summary>
    /// القاموس اللغوي الحالي داخل التطبيق.
    /// يُستبدل في مكانه عند تغيير اللغة.
    /// </summary>
    private static ResourceDictionary _currentDict;

    private static System.Globalization.CultureInfo Culture(string id) => id switch
    {
        English => new System.Globalization.CultureInfo(English),
        Turkish => new System.Globalization.CultureInfo(Turkish),
        German => new System.Globalization.CultureInfo(German),
        _ => new System.Globalization.CultureInfo(Arabic)
    };
}
