using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AgendaPlayer.Controls;

/// <summary>
/// The player's brand mark: a ring around a play triangle. While <see cref="IsAnimating"/> is set
/// it pulses, which is how the idle, busy and media-loading screens show that something runs.
/// </summary>
public sealed class BrandMark : FrameworkElement
{
    public static readonly DependencyProperty IsAnimatingProperty = DependencyProperty.Register(
        nameof(IsAnimating), typeof(bool), typeof(BrandMark),
        new PropertyMetadata(false, (d, e) => ((BrandMark)d).Pulse((bool)e.NewValue)));

    public bool IsAnimating
    {
        get => (bool)GetValue(IsAnimatingProperty);
        set => SetValue(IsAnimatingProperty, value);
    }

    private void Pulse(bool on)
    {
        // A null animation hands the opacity back to its set value.
        BeginAnimation(OpacityProperty, on
            ? new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(900))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            }
            : null);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var brush = TryFindResource("LiveBrush") as Brush ?? Brushes.OrangeRed;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var r = size / 2;
        dc.DrawEllipse(null, new Pen(brush, Math.Max(1, size / 12)), center, r * 0.88, r * 0.88);
        var play = new StreamGeometry();
        using (var g = play.Open())
        {
            g.BeginFigure(new Point(center.X - r * 0.28, center.Y - r * 0.38), true, true);
            g.LineTo(new Point(center.X + r * 0.42, center.Y), true, false);
            g.LineTo(new Point(center.X - r * 0.28, center.Y + r * 0.38), true, false);
        }
        play.Freeze();
        dc.DrawGeometry(brush, null, play);
    }
}
