/*
 * Runs a background loop that, every Interval, tries one full synchronization through the
 * orchestration service and refreshes the profile after a fully successful run. Start launches the
 * loop, and Stop and Dispose cancel its token. The public properties record when the last attempt
 * and the last success happened, or why the most recent call was skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Networking;

namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Attempts a synchronization every thirty minutes; only one iteration runs at a time,
/// so this never overlaps itself.
/// </summary>
public sealed class AutoSyncService : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    private readonly SyncOrchestrationService _syncEngine;
    private readonly ProfileSyncService _profileSync;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    public AutoSyncService(SyncOrchestrationService syncEngine, ProfileSyncService profileSync)
    {
        _syncEngine = syncEngine;
        _profileSync = profileSync;
    }

    public DateTime? LastAutoSyncAttemptAt { get; private set; }
    public DateTime? LastAutoSyncSuccessAt { get; private set; }
    public string? LastAutoSyncSkipReason { get; private set; }

    public void Start()
    {
        // Calling Start again while a loop task exists does nothing, so only one timer loop is
        // ever created.
        if (_loopTask is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loopTask = RunLoopAsync(_cts.Token);
    }

    public void Stop() => _cts?.Cancel();

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The first tick comes one Interval after Start, not immediately. Each attempt is
            // awaited before the next wait begins.
            using var timer = new PeriodicTimer(Interval);
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                await TryAutoSyncOnceAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task TryAutoSyncOnceAsync(CancellationToken cancellationToken = default)
    {
        if (_syncEngine.IsBusy)
        {
            LastAutoSyncSkipReason = "A synchronization was already in progress.";
            return;
        }

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            LastAutoSyncSkipReason = "No internet connection.";
            return;
        }

        // The skip reason is cleared once an attempt begins, so a non-null value means the latest
        // call was skipped before reaching the sync.
        LastAutoSyncSkipReason = null;
        LastAutoSyncAttemptAt = DateTime.Now;

        try
        {
            var allSucceeded = await _syncEngine.RunFullSyncAsync(cancellationToken).ConfigureAwait(false);
            if (allSucceeded)
            {
                LastAutoSyncSuccessAt = DateTime.Now;
                // The profile is refreshed only when every part of the sync succeeded. A failure
                // here is swallowed by the catch below, after the success time has already been
                // recorded.
                await _profileSync.RefreshAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // Swallowed by design; never tear down the loop.
        }
    }

    public void Dispose() => Stop();
}
