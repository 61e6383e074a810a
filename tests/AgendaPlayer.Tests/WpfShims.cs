// Test helpers: the few WPF and LibVLC types that the live guard and the download queue touch,
// which do not exist on Linux. The dispatcher runs callbacks at once on the calling thread; the
// media only records the options it is given.
namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public bool CheckAccess() => true;
        public void BeginInvoke(Action action) => action();
    }
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(r, g, b);
    }
}

namespace LibVLCSharp.Shared
{
    public sealed class Media
    {
        public List<string> Options { get; } = new();
        public void AddOption(string option) => Options.Add(option);
    }
}
