/*
 * Read-only value holding a badge, a color, a bar count and a flag.
 */
using System.Windows.Media;

namespace AgendaPlayer.Services;

internal readonly struct LiveGuardChrome
{
    public required string Badge { get; init; }
    public required Color Color { get; init; }
    public required int SignalBars { get; init; }
    public bool LiveMark { get; init; }
}
