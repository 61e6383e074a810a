// STAND-IN for the player's usage-reporting service, which is not rebuilt here: it reports
// nothing and keeps no data. Start and Dispose are what the app calls.
using System;

namespace AgendaPlayer.Services;

public sealed class UsageReporter : IDisposable
{
    public bool Started { get; private set; }

    public void Start() => Started = true;

    public void Dispose() => Started = false;
}
