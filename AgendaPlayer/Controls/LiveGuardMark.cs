using System.Globalization;
using System.Windows;
using System.Windows.Media;
using AgendaPlayer.Services;

namespace AgendaPlayer.Controls;

/// <summary>
/// The live-guard button's mark: up to three signal bars (lit as many as the level gives), the
/// badge text beside them and, when asked, a small live dot.
/// </summary>
public sealed class LiveGuardMark : FrameworkElement
{
    private LiveGuardChrome? _look;

    internal void Apply(LiveGuardChrome look)
    {
        _look = look;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) => new(44, 16);

    protected override void OnRender(DrawingContext dc)
    {
        if (_look is not { } look) return;
        var lit = new SolidColorBrush(Colors.White);
        var dim = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255));
        for (var i = 0; i < 3; i++)
        {
            var h = 5 + i * 4;
            dc.DrawRectangle(i < look.SignalBars ? lit : dim, null, new Rect(i * 5, 16 - h, 3, h));
        }
        if (look.LiveMark) dc.DrawEllipse(lit, null, new Point(18, 3), 2, 2);
        var text = new FormattedText(look.Badge, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10, lit, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point(22, 16 - text.Height));
    }
}
