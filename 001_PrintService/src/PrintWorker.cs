using System.Threading;

namespace PrintService;

/// <summary>
/// Runs a single background polling loop. Start and Stop are serialized by _lock, and a non-null
/// _cts means it is running.
/// </summary>
internal class PrintWorker : IDisposable
{
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private volatile bool _triggerNow;
    private volatile bool _forceReconnect;
    public ServiceState State { get; } = new();
    public event EventHandler<ServiceState>? StateChanged;
    public void Start()
    {
        // Templates load on every Start, even when the loop is already running.
        PrintTemplateCache.LoadAll(false);

        lock (_lock)
        {
            if (_cts != null)
            {
                return;
            }
            _cts = new CancellationTokenSource();
            State.IsRunning = true;
            RaiseStateChanged();
            _loopTask = Task.Run(() => RunLoop(_cts.Token));
        }
    }
    public void Stop()
    {
        lock (_lock)
        {
            if (_cts == null)
            {
                return;
            }
            State.IsRunning = false;
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }
        }
        try
        {
            // The wait is capped at 3 s and happens outside the lock.
            _loopTask?.Wait(3000);
        }
        catch
        {
        }
        lock (_lock)
        {
            _cts?.Dispose();
            _cts = null;
            _loopTask = null;
            RaiseStateChanged();
        }
    }
    public void Restart()
    {
        Stop();
        Thread.Sleep(300);
        Start();
    }
    public void TriggerNow() => _triggerNow = true;

    public void ForceReconnect()
    {
        _forceReconnect = true;
        _triggerNow = true;
    }

    /// <summary>
    /// Each pass checks the config, connects if needed, drains the queue and then waits 2 s. A
    /// failure outside printing marks the database disconnected and waits 30 s. TriggerNow cuts
    /// either wait short.
    /// </summary>
    private async Task RunLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            string? connStr = null;
            try
            {
                PrintTemplateCache.CheckAutoReload();
                State.LastCheckTime = DateTime.Now;
                connStr = DbConfig.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    throw new Exception("dbconfig 无效");
                }

                // The connection is tested only on the first pass, after a failure, or when
                // forced. Otherwise the queue calls themselves expose a lost connection.
                if (_forceReconnect || !State.DbConnected)
                {
                    _forceReconnect = false;
                    PrintTaskRepository.CanConnect(connStr);
                    State.DbConnected = true;
                    State.LastError = string.Empty;
                }

                int pending = PrintTaskRepository.GetPendingCount(connStr);
                State.LastPendingCount = pending;
                RaiseStateChanged();

                while (!token.IsCancellationRequested)
                {
                    var batch = new List<PrintTaskRecord>();
                    // Takes tasks until the repository returns null, so one batch holds everything
                    // pending at that moment.
                    while (!token.IsCancellationRequested)
                    {
                        var task = PrintTaskRepository.TakeNextTask(connStr);
                        if (task == null) break;
                        batch.Add(task);
                    }

                    if (batch.Count == 0)
                    {
                        break;
                    }

                    try
                    {
                        PrintTaskProcessor.ProcessBatch(connStr, batch);
                        State.LastPrintTime = DateTime.Now;
                        State.PrintedCount += batch.Count;
                        State.LastError = string.Empty;
                    }
                    catch (Exception printEx)
                    {
                        State.LastError = TrimError(printEx.Message);
                        // Every task in the failed batch is put back, and the drain loop takes
                        // them again after the same wait as between passes.
                        foreach (var task in batch)
                        {
                            TryRequeue(connStr, task.Data);
                        }
                        await DelayRespectTrigger(2000, token).ConfigureAwait(false);
                        continue;
                    }
                }

                State.LastPendingCount = 0;
                RaiseStateChanged();
                await DelayRespectTrigger(2000, token).ConfigureAwait(false);
            }
            catch (Exception dbEx)
            {
                State.DbConnected = false;
                State.LastError = TrimError(dbEx.Message);
                State.NextRetryTime = DateTime.Now.AddSeconds(30);
                RaiseStateChanged();
                await DelayRespectTrigger(30000, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A requeue failure is swallowed so the remaining tasks still get put back.
    /// </summary>
    private void TryRequeue(string? connStr, string? data)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(connStr))
            {
                PrintTaskRepository.RequeueTask(connStr, data);
            }
        }
        catch
        {
        }
    }

    private async Task DelayRespectTrigger(int milliseconds, CancellationToken token)
    {
        // Checks the trigger every 200 ms, so a 2000 ms wait is 10 steps and a trigger takes
        // effect within about 200 ms.
        int step = 200;
        int waited = 0;
        // Clearing on entry drops triggers that arrived during the pass just finished.
        _triggerNow = false;
        while (waited < milliseconds && !token.IsCancellationRequested)
        {
            if (_triggerNow)
            {
                _triggerNow = false;
                break;
            }
            // Stop ends the wait at the next step; a cancelled Task.Delay would throw and be
            // taken for a database failure.
            await Task.Delay(step).ConfigureAwait(false);
            waited += step;
        }
    }

    private string TrimError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }
        // 替换换行符
        message = message.Replace("\r", " ").Replace("\n", " ").Trim();
        // Caps status messages at 150 characters.
        const int maxLen = 150;
        if (message.Length > maxLen)
        {
            return message.Substring(0, maxLen);
        }
        return message;
    }

    /// <summary>
    /// Handler exceptions are swallowed so a UI fault cannot stop the loop.
    /// </summary>
    private void RaiseStateChanged()
    {
        try
        {
            StateChanged?.Invoke(this, State);
        }
        catch
        {
        }
    }
    public void Dispose()
    {
        Stop();
    }
}
