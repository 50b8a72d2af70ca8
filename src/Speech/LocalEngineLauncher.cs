using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace TelephonyVoiceStudio.Speech;

internal sealed record LocalEngine(
    string Label,
    string DefaultBaseUrl,
    string HealthPath,
    Func<ProcessStartInfo?> CreateStartInfo);

/// <summary>
/// Pairs the endpoint "http://127.0.0.1:&lt;port&gt;" with the executables in <see cref="EngineLocations"/>.
/// Only a matching port is managed; an engine the user runs on another port is left alone.
/// </summary>
internal sealed class LocalEngineLauncher : IDisposable
{
    public static readonly IReadOnlyDictionary<string, LocalEngine> Engines = new Dictionary<string, LocalEngine>
    {
        ["aivis"] = new(
            "AivisSpeech", "http://127.0.0.1:10101", "/version",
            () => Executable(EngineLocations.AivisSpeechExe)),
        ["coeiroink"] = new(
            "COEIROINK", "http://127.0.0.1:50032", "/v1/speakers",
            () => Executable(EngineLocations.CoeiroinkExe)),
        // The start is taken on only when the installed engine has server_fastapi.py.
        ["stylebert"] = new(
            "Style-Bert-VITS2", "http://127.0.0.1:5000", "/models/info",
            () =>
            {
                var python = EngineLocations.StyleBertPython;
                if (python is null || !File.Exists(Path.Combine(EngineLocations.StyleBertRoot, "server_fastapi.py"))) return null;
                var info = Executable(python)!;
                info.WorkingDirectory = EngineLocations.StyleBertRoot;
                info.ArgumentList.Add("server_fastapi.py");
                info.ArgumentList.Add("--cpu");
                info.Environment["HF_HOME"] = Path.Combine(EngineLocations.StyleBertRoot, ".hf");
                info.Environment["PYTHONUTF8"] = "1";
                return info;
            }),
    };

    /// <summary>Some engines take long to start, so the allowance is generous.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(3);

    private readonly HttpClient _probe = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly Dictionary<string, Task<bool>> _starting = new(StringComparer.Ordinal);
    private readonly List<Process> _started = [];
    private bool _disposed;

    private static ProcessStartInfo? Executable(string? path) => path is null
        ? null
        : new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(path),
        };

    public static bool IsManaged(string provider, string endpoint) =>
        Engines.TryGetValue(provider, out var engine)
        && string.Equals(endpoint.Trim().TrimEnd('/'), engine.DefaultBaseUrl, StringComparison.OrdinalIgnoreCase);

    public async Task<bool> IsRespondingAsync(LocalEngine engine, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _probe.GetAsync(engine.DefaultBaseUrl + engine.HealthPath, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Waits until the engine answers. Starts of the same engine are merged into one.
    /// Cancelling a save does not stop the start, which stays ready for the next save.
    /// </summary>
    public Task<bool> EnsureRunningAsync(string provider, string endpoint, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (_disposed || !IsManaged(provider, endpoint)) return Task.FromResult(false);
        // A start still in progress, or one that succeeded, is shared by every caller for the
        // provider. Only a faulted or false result is replaced by a new attempt.
        if (!_starting.TryGetValue(provider, out var running) || (running.IsFaulted || (running.IsCompleted && !running.Result)))
        {
            running = StartAsync(provider, Engines[provider], progress);
            _starting[provider] = running;
        }
        // Cancelling ends only this caller's wait. The start keeps running and stays cached for
        // the next call.
        return running.WaitAsync(cancellationToken);
    }

    private async Task<bool> StartAsync(string provider, LocalEngine engine, IProgress<string>? progress)
    {
        // An engine that already answers is never added to _started, so Dispose leaves it running.
        if (await IsRespondingAsync(engine, CancellationToken.None)) return true; // Started by the user
        var start = engine.CreateStartInfo();
        // A false result is not kept, so a later call tries again.
        if (start is null) return false;
        var process = Process.Start(start) ?? throw new InvalidOperationException(engine.Label + "を起動できませんでした。");
        // Locked so that Dispose takes a consistent copy of the list.
        lock (_started) _started.Add(process);
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < StartTimeout)
        {
            if (_disposed) return false;
            if (process.HasExited)
                throw new InvalidOperationException($"{engine.Label}が起動直後に終了しました（終了コード {process.ExitCode}）。導入先 {EngineLocations.Root} を確認してください。");
            progress?.Report($"{engine.Label}を起動しています（{watch.Elapsed.TotalSeconds:0}秒）。初回は1分ほどかかることがあります。");
            // Probes ignore the caller's token, so one caller cannot cut short a start that others
            // share.
            if (await IsRespondingAsync(engine, CancellationToken.None)) return true;
            await Task.Delay(1000);
        }
        // The slow engine is ended, so the next attempt does not start a second one on the same port.
        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        throw new InvalidOperationException($"{engine.Label}が{StartTimeout.TotalMinutes:0}分以内に起動しませんでした。");
    }

    public void Dispose()
    {
        // This is set before the kills. StartAsync checks it before HasExited, so a killed engine
        // ends the wait with false rather than with an exit error.
        _disposed = true;
        Process[] started;
        lock (_started) started = _started.ToArray();
        // Engines this app started end with it.
        // Engines the user started are not touched.
        foreach (var process in started)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            finally { process.Dispose(); }
        }
        _probe.Dispose();
    }
}
