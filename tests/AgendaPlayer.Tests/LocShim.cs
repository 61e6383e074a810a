// Test helper: the player's Loc reads WPF resources, which do not load on Linux; here a key
// stands for its text, so tests check which message was chosen.
namespace AgendaPlayer.Services;

public static class Loc
{
    public static string T(string key) => key;
    public static string T(string key, params object[] args) => key;
}
