namespace AgendaPlayer.Services;

/// <summary>The outcome of one manifest check.</summary>
internal sealed class UpdateCheckResult
{
    private UpdateCheckResult(bool reachable, UpdateManifest? manifest, string message)
    {
        Reachable = reachable;
        Manifest = manifest;
        Message = message;
    }

    /// <summary>The server answered with a usable manifest.</summary>
    public bool Reachable { get; }
    public bool UpdateAvailable => Manifest is not null;
    public UpdateManifest? Manifest { get; }
    public string Message { get; }

    /// <summary>No usable answer; a null message means the server could not be reached at all.</summary>
    public static UpdateCheckResult Offline(string? message) =>
        new(false, null, message ?? Loc.T("Loc.UpdateOffline"));

    public static UpdateCheckResult Available(UpdateManifest manifest) =>
        new(true, manifest, Loc.T("Loc.UpdateAvailable"));

    public static UpdateCheckResult UpToDate(string currentVersion) =>
        new(true, null, Loc.T("Loc.UpToDate", currentVersion));
}
