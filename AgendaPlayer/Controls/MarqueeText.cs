using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AgendaPlayer.Services;

namespace AgendaPlayer.Controls;

/// <summary>
/// Marcador de tickets: muestra texto a ancho completo y, cuando se queda
/// corto, desliza el contenido para revelar el final.
///
/// El truco que lo hace fiable en cualquier ventana: en vez de dejar que un
/// TextBlock con <c>TextTrimming=None</c> desborde su caja (solo pinta los
/// primeros píxeles y el resto se recorta), el control mide el ancho real,
/// comprueba si cabe y, si no cabe, conmuta a trimming con elipsis mientras NO
/// hay nada seleccionado. En cuanto el ticket está seleccionado mide el texto
/// él mismo y lo desliza despacio por una transformada de traslación, en un
/// ciclo de ida y vuelta con pausa en cada extremo. Solo WPF, FormattedText
/// y un timer.
/// </summary>
public partial class MarqueeText : UserControl
{
    // Velocidad del deslizamiento (px por tick). A 60 Hz, 0.8 px máx.
    private const double SpeedPerTick = 0.8;

    // Pausa en cada extremo antes de volver (ticks), para que se lea.
    private const int PauseTicks = 22;

    private readonly DispatcherTimer _timer;
    private ListBoxItem? _hostItem;
    private bool _bound;

    // Ancho medido del texto y ancho visible del contenedor.
    private double _textWidth;
    private double _viewWidth;

    // Desplazamiento actual (negativo = hacia la izquierda) y estado del ping-pong.
    private double _offset;
    private double _direction = -1;
    private int _pauseTicks;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(MarqueeText),
            new PropertyMetadata(null, (d, _) => ((MarqueeText)d).Refresh(true)));

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public MarqueeText()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += OnTick;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += (_, _) => Refresh(false);
        DataContextChanged += (_, _) => Refresh(true);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // An infinite width is replaced by 0 so the control takes the width its parent gives it,
        // not the natural width of the text. Without this the overflow would always be zero.
        var w = double.IsInfinity(constraint.Width) ? 0 : Math.Max(0, constraint.Width);
        var size = base.MeasureOverride(new Size(w, constraint.Height));
        // FontSize + 4 is a minimum height so the strip keeps its height even when the text is
        // empty.
        return new Size(w, Math.Max(size.Height, FontSize + 4));
    }

    // El estado de recorte se decide en función del ancho, así que la primera
    // pasada (antes de que WPF conozca el ancho final) y los selectores que se
    // ocultan/virtualizan lo dejan desfasado. Rehacerlo al cargar y en cada
    // cambio de `IsSelected` cubre la recarga programática de la lista.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        BindHost();
        // The refresh is deferred to Loaded priority so ActualWidth holds the final layout width
        // and not the one from the first pass.
        Dispatcher.BeginInvoke(new Action(() => Refresh(true)), DispatcherPriority.Loaded);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // On unload the timer stops and the handlers are removed, so a recycled item does not keep
        // sliding or stay subscribed.
        _timer.Stop();
        UnbindHost();
        ResetVisual();
    }

    private void BindHost()
    {
        // The guard prevents subscribing twice when Loaded fires again without Unloaded in
        // between.
        if (_bound) return;
        _hostItem = FindParent<ListBoxItem>(this);
        if (_hostItem == null) return;
        _hostItem.Selected += OnHostSelected;
        _hostItem.Unselected += OnHostUnselected;
        _bound = true;
    }

    private void UnbindHost()
    {
        if (_hostItem != null)
        {
            _hostItem.Selected -= OnHostSelected;
            _hostItem.Unselected -= OnHostUnselected;
        }
        _hostItem = null;
        _bound = false;
    }

    private void OnHostSelected(object sender, RoutedEventArgs e)
        => Dispatcher.BeginInvoke(new Action(() => Refresh(true)), DispatcherPriority.Loaded);

    private void OnHostUnselected(object sender, RoutedEventArgs e) => Refresh(reset: true);

    private void Refresh(bool reset)
    {
        if (RunText == null || Slide == null) return;
        RunText.FlowDirection = Loc.Flow;

        bool selected = _hostItem?.IsSelected == true;
        _viewWidth = ActualWidth;
        _textWidth = MeasureText(Text ?? "");
        double overflow = _textWidth - _viewWidth;

        // Sliding starts only when the host item is selected and the text overflows by at least 8
        // px; otherwise the timer stops and the text goes back to its ellipsis at offset zero.
        if (!selected || overflow < 8 || _viewWidth < 8)
        {
            _timer.Stop();
            ResetVisual();
            return;
        }

        // Trimming must be off while sliding, or the ellipsis would travel with the text and the
        // end would never show.
        RunText.TextTrimming = TextTrimming.None;

        // A running cycle keeps its position on a size change; only a text, data or selection
        // change restarts it from zero.
        if (reset || !_timer.IsEnabled)
        {
            _offset = 0;
            _direction = -1;
            _pauseTicks = 0;
            Slide.X = 0;
            _timer.Start();
        }
    }

    private void ResetVisual()
    {
        _offset = 0;
        if (Slide != null)
            Slide.X = 0;
        if (RunText != null)
            RunText.TextTrimming = TextTrimming.CharacterEllipsis;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // The tick checks selection again in case Unselected was missed, for example on a recycled
        // container.
        if (_hostItem?.IsSelected != true)
        {
            _timer.Stop();
            ResetVisual();
            return;
        }

        double overflow = _textWidth - _viewWidth;
        if (overflow < 8)
        {
            _timer.Stop();
            ResetVisual();
            return;
        }

        if (_pauseTicks > 0)
        {
            _pauseTicks--;
            return;
        }

        _offset += _direction * SpeedPerTick;

        // The offset is clamped to -overflow, so the last character lines up with the right edge.
        // With 300 px of text in a 200 px box it stops at -100 and pauses for PauseTicks ticks.
        if (_offset <= -overflow)
        {
            _offset = -overflow;
            _direction = 1;
            _pauseTicks = PauseTicks;
        }
        else if (_offset >= 0)
        {
            _offset = 0;
            _direction = -1;
            _pauseTicks = PauseTicks;
        }

        Slide.X = _offset;
    }

    private double MeasureText(string text)
    {
        if (string.IsNullOrEmpty(text) || RunText == null) return 0;
        var dpi = VisualTreeHelper.GetDpi(this);
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            Loc.Flow,
            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize <= 0 ? 13.5 : FontSize,
            Foreground ?? Brushes.White,
            dpi.PixelsPerDip);
        // Incluye los espacios finales para que el desbordamiento
        // sea la distancia real entre caja y texto.
        return formatted.WidthIncludingTrailingWhitespace;
    }

    private static T? FindParent<T>(DependencyObject node) where T : DependencyObject
    {
        while (node != null)
        {
            // The search starts at the parent, so the control itself never counts as the match.
            node = VisualTreeHelper.GetParent(node);
            if (node is T match) return match;
        }
        return null;
    }
}
