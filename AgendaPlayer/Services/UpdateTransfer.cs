using System.Threading;
using System.Threading.Tasks;

namespace AgendaPlayer.Services;

/// <summary>One progress report of the package download.</summary>
internal readonly record struct UpdateTransfer(int Percent, string Text);

/// <summary>Pause, resume and cancel of the package download, shared by the window and the download.</summary>
internal sealed class UpdateTransferControl
{
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private TaskCompletionSource? _resume;

    public CancellationToken Token => _cts.Token;

    public bool IsPaused
    {
        get { lock (_gate) return _resume is not null; }
    }

    public void Pause()
    {
        lock (_gate) _resume ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        lock (_gate)
        {
            _resume?.TrySetResult();
            _resume = null;
        }
    }

    public void Cancel()
    {
        _cts.Cancel();
        Resume();
    }

    /// <summary>Returns at once when not paused; otherwise waits for Resume or Cancel.</summary>
    public Task WaitIfPausedAsync()
    {
        Task wait;
        lock (_gate) wait = _resume?.Task ?? Task.CompletedTask;
        return wait.WaitAsync(Token);
    }
}
