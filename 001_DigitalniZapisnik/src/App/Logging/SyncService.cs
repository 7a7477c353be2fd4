/*
 * Pushes one match's unsynced local events, and once the match is finished its scoresheet PDF, to
 * the server, and reports progress through an event. Each pass (TryRunQueuedSyncAsync) reads
 * pending rows, posts the events, marks them synced, uploads the PDF if still needed, and recounts
 * what remains. Passes never overlap: a single-slot semaphore admits one, and a call that finds it
 * busy sets a flag so one more pass runs right after. On timeout, network failure or error, a
 * background loop is started that triggers a new pass every 15 seconds until a pass stops it or
 * Stop is called.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Model;
using DigitalniZapisnik.App.Services;
using Microsoft.EntityFrameworkCore;
using Shared.Contracts;
using Shared.Izvoz;

namespace App.Logging;

/// <summary>
/// Servis koji rukuje sinhronizacijom lokalne baze sa serverom.
/// Ponavlja pokušaj svakih 15 sekundi dok ima nesinhronizovanih podataka
/// </summary>
public sealed class SyncService
{
    /// <summary>
    /// Raised from thread-pool threads, because every pass runs under Task.Run, so WPF subscribers
    /// must dispatch to the UI thread themselves.
    /// </summary>
    public event Action<SyncProgress>? SyncStatusChanged;

    // Koristimo SemaphoreSlim(1,1) umesto lock(_syncLock) zato što
    // lock() ne radi u async kontekstu — await može pustiti nit, pa
    // druga awaiting nit izazove deadlock. SemaphoreSlim je async-safe.
    private readonly SemaphoreSlim _syncSemaphore = new(1, 1);
    private const int TimerIntervalSeconds = 15;

    /// <summary>
    /// Each use creates its own context and disposes it, so contexts are never shared between
    /// passes or threads.
    /// </summary>
    private readonly Func<LocalDbContext> _dbFactory;
    private readonly ApiClientService _api;
    private readonly int _utakmicaId;

    /// <summary>
    /// Non-null exactly while a retry loop is running; StartLoop uses it as the "already running"
    /// check and StopLoop cancels and clears it.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    /// <summary>
    /// Never cleared in this class, so once Stop has run no pass and no loop will start again.
    /// </summary>
    private volatile bool _isStopped;
    /// <summary>
    /// 1 means a pass was requested while another held the semaphore; it is swapped through
    /// Interlocked so each request is consumed exactly once.
    /// </summary>
    private int _rerunRequested = 0;

    public SyncService(Func<LocalDbContext> dbFactory, ApiClientService api, int utakmicaId)
    {
        _dbFactory = dbFactory;
        _api = api;
        _utakmicaId = utakmicaId;
    }

    /// <summary>
    /// Returns at once and runs the pass on the thread pool; the pass catches its own exceptions.
    /// </summary>
    public void Start()
    {
        _ = Task.Run(TryRunQueuedSyncAsync);
    }

    /// <summary>
    /// Starts the retry loop first (a no-op if one is running or the service is stopped), then runs
    /// an immediate pass; if that pass finds nothing to send it stops the loop again.
    /// </summary>
    public void Restart()
    {
        StartLoop();
        Task.Run(TryRunQueuedSyncAsync);
    }

    public void Stop()
    {
        // The flag is set before cancelling so a pass or tick racing with Stop sees it and returns
        // early.
        _isStopped = true;
        StopLoop();
    }

    // ---------------------------------------------------------------
    // Provera da li dogadjaj i utakmica nisu sinhronizovani sa cloudom
    // ---------------------------------------------------------------
    private async Task<bool> AnyDataToSyncAsync()
    {
        // Decides, after a failed pass, whether retrying is worth it: true when any event is
        // unsynced, or the match is finished but its end is not yet accepted; a missing match row
        // makes the pattern false.
        using var db = _dbFactory();

        bool hasPendingDogadjaji = await db.Dogadjaji
            .AnyAsync(x => !x.IsSynced);

        if (hasPendingDogadjaji) return true;

        var utakmica = await db.Utakmice
            .Where(x => x.Id == _utakmicaId)
            .Select(x => new { x.IsFinished, x.IsFinishedSynced })
            .FirstOrDefaultAsync();

        return utakmica is { IsFinished: true, IsFinishedSynced: false };
    }

    // ---------------------------------
    // GLAVNA LOGIKA SINHRONIZACIJE
    // ---------------------------------
    private async Task TryRunQueuedSyncAsync()
    {
        if (_isStopped) return;
        // WaitAsync(0) does not wait: if another pass holds the slot it returns false at once, and
        // instead of queueing a second waiter the call records a rerun request for the running
        // pass to honour when it finishes.
        if (!await _syncSemaphore.WaitAsync(0))
        {
            Interlocked.Exchange(ref _rerunRequested, 1);
            return;
        }
        try
        {
            using var db = _dbFactory();

            // Ordered by creation time so the server receives events in the order they were
            // recorded.
            var dogadjaji = await db.Dogadjaji
                .Where(x => !x.IsSynced)
                .OrderBy(x => x.CreatedAt)
                .ToListAsync();

            var utakmica = await db.Utakmice
                .Where(x => x.Id == _utakmicaId)
                .FirstOrDefaultAsync();

            // A missing match row counts as not finished, so only events are sent.
            bool isFinished = utakmica?.IsFinished == true;
            bool isFinishedSynced = utakmica?.IsFinishedSynced == true;
            bool hasUnsynced = dogadjaji.Count > 0;
            bool needsEnd = isFinished && !isFinishedSynced;

            if (!hasUnsynced && !needsEnd)
            {
                StopLoop();
                OnSyncStatusChanged(new SyncProgress(SyncState.UpToDate, 0, null));
                return;
            }

            string statusMsg = hasUnsynced
                ? $"Šaljem {dogadjaji.Count}…"
                : "Šaljem završetak utakmice…";
            OnSyncStatusChanged(new SyncProgress(SyncState.Syncing, dogadjaji.Count, statusMsg));

            var dtos = dogadjaji.Select(MapToDto).ToList();
            // One 30-second token covers the event post, the local marking, the PDF upload and the
            // recount, so a slow event post leaves less time for the upload.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            try
            {
                if (hasUnsynced)
                {
                    var syncDto = new SyncDto
                    {
                        UtakmicaId = _utakmicaId,
                        DogadjajiDto = dtos
                    };

                    using var syncRequest = _api.CreateRequest(HttpMethod.Post, "api/Dogadjaj/sync", syncDto);
                    using var syncResponse = await _api.SendAsync(syncRequest, 5, cts.Token);

                    if (!syncResponse.IsSuccessStatusCode)
                    {
                        var syncErrorBody = await syncResponse.Content.ReadAsStringAsync();

                        // On 409 or 423 both flags are set locally so needsEnd stays false
                        // afterwards, the loop is stopped and Error is reported; the pending
                        // events remain unsynced locally.
                        if (syncResponse.StatusCode == System.Net.HttpStatusCode.Conflict ||
                            syncResponse.StatusCode == System.Net.HttpStatusCode.Locked)
                        {
                            await db.Utakmice.Where(x => x.Id == _utakmicaId)
                                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsFinished, true).SetProperty(x => x.IsFinishedSynced, true), cts.Token);
                            StopLoop();
                            SyncStatusChanged?.Invoke(new SyncProgress(SyncState.Error, 0, "Utakmica je zaključana na serveru."));
                            return;
                        }

                        // Any other failure status becomes a generic exception, reported as Error
                        // by the outer handler, which restarts the retry loop.
                        throw new Exception($"HTTP {(int)syncResponse.StatusCode}: {syncErrorBody}");
                    }

                    // Only the ids actually sent are marked, so events written during the request
                    // stay unsynced for a later pass.
                    var ids = dogadjaji.Select(x => x.Id).ToList();
                    using var tx = await db.Database.BeginTransactionAsync(cts.Token);
                    try
                    {
                        await db.Dogadjaji
                            .Where(x => ids.Contains(x.Id))
                            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsSynced, true), cts.Token);
                        await tx.CommitAsync(cts.Token);
                    }
                    catch
                    {
                        // If marking fails, the events stay unsynced and are posted again on a
                        // later pass once the rethrow reaches the outer handler.
                        await tx.RollbackAsync(cts.Token);
                        throw;
                    }
                }

                // Runs after the events, so the end-game upload follows this pass's events; if the
                // event post threw, no upload is attempted.
                if (needsEnd)
                    await UploadZapisnikAsync(db, cts.Token);

                // Stopped here whatever the recount finds.
                StopLoop();

                // Recounted rather than inferred, because events may have been added during the
                // pass; e.g. 3 sent while 1 was added gives "Preostalo 1…".
                int remainingCount = await db.Dogadjaji.CountAsync(x => !x.IsSynced, cts.Token);

                var utakmicaPosle = await db.Utakmice
                    .Where(x => x.Id == _utakmicaId)
                    .Select(x => new { x.IsFinished, x.IsFinishedSynced })
                    .FirstOrDefaultAsync(cts.Token);

                bool stillNeedsEnd = utakmicaPosle?.IsFinished == true && utakmicaPosle?.IsFinishedSynced == false;

                if (remainingCount == 0 && !stillNeedsEnd)
                {
                    OnSyncStatusChanged(new SyncProgress(SyncState.UpToDate, 0, "SYNC OK"));
                }
                else
                {
                    string remainingMsg = remainingCount > 0
                        ? $"Preostalo {remainingCount}…"
                        : "Preostalo završavanje utakmice…";
                    OnSyncStatusChanged(new SyncProgress(SyncState.Syncing, remainingCount, remainingMsg));
                }
            }
            finally
            {
                cts.Dispose();
            }
        }
        catch (TaskCanceledException)
        {
            // Uses its own context for the count; -1 here means the count itself failed.
            OnSyncStatusChanged(new SyncProgress(SyncState.Offline, await GetUnsyncedCountAsync(), "NEMA INTERNETA"));
            if (await AnyDataToSyncAsync()) StartLoop();
        }
        catch (HttpRequestException)
        {
            OnSyncStatusChanged(new SyncProgress(SyncState.Offline, await GetUnsyncedCountAsync(), "NEMA INTERNETA"));
            if (await AnyDataToSyncAsync()) StartLoop();
        }
        catch (Exception ex)
        {
            OnSyncStatusChanged(new SyncProgress(SyncState.Error, await GetUnsyncedCountAsync(), ex.Message));
            if (await AnyDataToSyncAsync()) StartLoop();
        }
        finally
        {
            // Released before checking the rerun flag so the queued pass can take the slot; a
            // request made during this pass therefore runs once more, even after a failure.
            _syncSemaphore.Release();
            if (Interlocked.Exchange(ref _rerunRequested, 0) == 1)
                _ = Task.Run(TryRunQueuedSyncAsync);
        }
    }

    // ---------------------------------
    // UPOTREBERA SE KADA KORISNIK ZAVRŠI UTAKMICU I IMA INTERENT KONEKCIJU
    // ---------------------------------
    private async Task UploadZapisnikAsync(LocalDbContext db, CancellationToken cancellationToken)
    {
        var utakmica = await db.Utakmice
            .Where(x => x.Id == _utakmicaId)
            .Select(x => new { x.Id, x.IsFinished, x.IsFinishedSynced, x.KrajUtakmice })
            .FirstOrDefaultAsync(cancellationToken);

        // With IsFinishedSynced already set, this guard makes a repeated call a no-op.
        if (utakmica is null || !utakmica.IsFinished || utakmica.IsFinishedSynced)
            return;

        var pdfPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DigitalniZapisnik",
            "Zapisnici",
            DzxFajl.PdfNazivZa(_utakmicaId));

        // A missing file throws, so the pass ends in Error and, since the match still needs its
        // end, the retry loop keeps trying every 15 seconds until the PDF exists.
        if (!File.Exists(pdfPath))
            throw new Exception($"PDF zapisnik ne postoji na disku: {pdfPath}");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(_utakmicaId.ToString()), "utakmicaId");
        // The "s" format with invariant culture gives a culture-independent yyyy-MM-ddTHH:mm:ss
        // string.
        if (utakmica.KrajUtakmice is { } kraj)
            form.Add(new StringContent(kraj.ToString("s", System.Globalization.CultureInfo.InvariantCulture)), "krajUtakmice");

        // FileShare.Read lets other readers keep the PDF open while it is uploaded.
        await using var fileStream = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(fileContent, "file", Path.GetFileName(pdfPath));

        using var request = _api.CreateRequest(HttpMethod.Post, "api/Utakmica/end-game");
        request.Content = form;

        using var response = await _api.SendAsync(request, 30, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var errorText = await response.Content.ReadAsStringAsync();

            // 409 = već je ranije obrađen na serveru — tretiramo kao uspeh
            // jer je cilj bio da server prihvati zapisnik, a server ga već ima
            if (response.StatusCode != System.Net.HttpStatusCode.Conflict)
                throw new Exception($"End-game neuspešan. HTTP {(int)response.StatusCode}: {errorText}");
        }

        // Set only after the server accepted the upload or answered 409, so a failed upload leaves
        // the flag false and a later pass repeats it.
        await db.Utakmice
            .Where(x => x.Id == _utakmicaId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsFinishedSynced, true), cancellationToken);
    }

    private async Task<int> GetUnsyncedCountAsync()
    {
        try
        {
            using var db = _dbFactory();
            return await db.Dogadjaji.CountAsync(x => !x.IsSynced);
        }
        catch
        {
            // -1 signals that the count is unavailable; callers pass it on as the pending count in
            // the status.
            return -1;
        }
    }

    private void StartLoop()
    {
        // Keeps at most one loop running, and none after Stop.
        if (_loopCts != null || _isStopped) return;

        // Installed atomically, because a pass on the thread pool may call StopLoop at the same time.
        var cts = new CancellationTokenSource();
        if (Interlocked.CompareExchange(ref _loopCts, cts, null) != null) return;
        var token = cts.Token;

        Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Delay throws on cancellation, which ends the loop; the check below catches a
                    // cancellation that lands just after the delay completes.
                    await Task.Delay(TimeSpan.FromSeconds(TimerIntervalSeconds), token);
                    if (!token.IsCancellationRequested)
                        Start();
                }
            }
            catch (TaskCanceledException) { /* normalna cancelacija */ }
        });
    }

    private void StopLoop()
    {
        // Cancels the loop's token, but a pass already queued by a tick still runs.
        Interlocked.Exchange(ref _loopCts, null)?.Cancel();
    }

    private void OnSyncStatusChanged(SyncProgress status)
    {
        SyncStatusChanged?.Invoke(status);
    }

    // pretvori entitet u DTO, šalje se realnom serveru prilikom svakog pokušaja sinhronizacije.
    internal static DogadjajDto MapToDto(Dogadjaj d) => new DogadjajDto
    {
        Id = d.Id,
        Team = d.Team,
        ActorType = d.ActorType,
        ActorId = d.ActorId,
        TipDogadjajaId = d.TipDogadjajaId,
        Period = d.Period,
        Vreme = d.Vreme,
        IsCanceled = d.IsCanceled,
        CreatedAt = d.CreatedAt,
        UpdatedAt = d.UpdatedAt,
    };
}
