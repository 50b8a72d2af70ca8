/*
 * Turns a list of text parts into one telephony WAV by driving a long-lived Python worker process
 * that exchanges line-delimited JSON over stdin and stdout. GenerateAsync and PrepareAsync each
 * hold one semaphore for their whole run, validate the environment folder, and then call
 * RequestAsync, which uses EnsureStarted to reuse or restart the worker. Raw per-part audio is
 * cached by text, voice and reference file time, while the finished result is cached under a key
 * that also covers pauses and pitch, speed and volume. A repeat request therefore returns at once,
 * and a change to those settings alone skips synthesis. Any failure or cancellation calls Stop,
 * which kills the worker so the next request starts a fresh one.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelephonyVoiceStudio.Converters;

namespace TelephonyVoiceStudio.Speech;

/// <summary>
/// Text to synthesize, plus the silence in milliseconds inserted after it when the parts are
/// joined.
/// </summary>
internal sealed record SpeechPart(string Text, int PauseAfterMs);

/// <summary>
/// Speaker and Style go to the worker, while Pitch, Speed and Volume are applied afterwards during
/// ffmpeg resampling.
/// </summary>
internal sealed record IrodoriSettings(
    string Speaker = "business-female",
    string Style = "standard",
    double Pitch = 100,
    double Speed = 100,
    double Volume = 100);

/// <summary>
/// Owns the worker process and both caches, and the public async methods serialize on _gate so
/// requests never interleave on the worker's pipes.
/// </summary>
internal sealed class IrodoriClient : IDisposable
{
    /// <summary>
    /// When reached, the per-part cache is cleared entirely before the next insert rather than
    /// trimmed.
    /// </summary>
    private const int LineCacheLimit = 256;
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Unique per instance, so two clients never overwrite each other's extracted script.
    /// </summary>
    private readonly string _workDirectory = Path.Combine(Path.GetTempPath(), "telephony-irodori-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the worker's raw WAV for each part key, stored before telephony resampling so voice
    /// settings can be reapplied.
    /// </summary>
    private readonly Dictionary<string, byte[]> _lineCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Tail of the worker's stderr, locked because ErrorDataReceived fires on another thread.
    /// </summary>
    private readonly StringBuilder _diagnostics = new();
    private Process? _process;
    /// <summary>
    /// Root and interpreter the running worker was started with; EnsureStarted restarts it when
    /// either differs.
    /// </summary>
    private string? _processRoot;
    private string? _processPython;
    /// <summary>
    /// The last finished result, reused only when the whole request serializes to the same key.
    /// </summary>
    private string? _cacheKey;
    private byte[]? _cache;
    private bool _prepared, _disposed;

    /// <summary>
    /// Picks the local app data folder when it has an interpreter, then a packaged-app cache folder
    /// if that directory merely exists, and otherwise falls back to the first path.
    /// </summary>
    public static string FindEnvironmentRoot()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var localEnvironment = Path.Combine(localAppData, "TelephonyVoiceStudio");
        if (FindPython(localEnvironment) is not null) { return localEnvironment; }
        var packagedEnvironment = Path.Combine(localAppData, "Packages", "OpenAI.Codex_2p2nqsd0c76g0", "LocalCache", "Local", "TelephonyVoiceStudio");
        if (Directory.Exists(packagedEnvironment)) { return packagedEnvironment; }
        return localEnvironment;
    }

    /// <summary>
    /// Checks only the default speaker's reference voice, not the full file set that
    /// ValidateEnvironment requires.
    /// </summary>
    public static bool IsInstalled => File.Exists(Path.Combine(FindEnvironmentRoot(), "voices", "business-female.wav"));

    /// <summary>
    /// The .venv interpreter wins over .venv-cpu when both exist, and the result is null when
    /// neither does.
    /// </summary>
    internal static string? FindPython(string root)
        => new[] { ".venv", ".venv-cpu" }
            .Select(directory => Path.Combine(root, "Irodori-TTS", directory, "Scripts", "python.exe"))
            .FirstOrDefault(File.Exists);

    /// <summary>
    /// Cuts each part into chunks of at most 120 characters. Inner chunks get no pause, and the
    /// part's pause stays on its last chunk.
    /// </summary>
    public static IReadOnlyList<SpeechPart> SplitLongParts(IEnumerable<SpeechPart> parts)
    {
        var output = new List<SpeechPart>();
        foreach (var part in parts)
        {
            var remaining = part.Text.Trim();
            while (remaining.Length > 120)
            {
                // Searches backwards from index 119 across all of the first 120 characters.
                var index = remaining.LastIndexOfAny("。！？、 !?".ToCharArray(), 119, 120);
                // A break before index 39 would leave a chunk under 40 characters, so a hard cut
                // at 120 is used instead. For 150 characters whose only comma is at index 20, the
                // chunks are 120 and 30; with the comma at index 80, they are 81 and 69.
                var length = index >= 39 ? index + 1 : 120;
                // Keeps a surrogate pair together when a hard cut would land between its halves.
                if (char.IsHighSurrogate(remaining[length - 1])) { length--; }
                output.Add(new SpeechPart(remaining[..length], 0));
                remaining = remaining[length..];
            }
            // A blank part adds no text but moves its pause onto the preceding chunk; if nothing
            // precedes it, the pause is dropped.
            if (!string.IsNullOrWhiteSpace(remaining)) { output.Add(new SpeechPart(remaining, part.PauseAfterMs)); }
            else if (output.Count != 0) { output[^1] = output[^1] with { PauseAfterMs = part.PauseAfterMs }; }
        }
        return output;
    }

    /// <summary>
    /// Validates input, returns the cached result for an identical request, synthesizes only the
    /// uncached parts, then resamples each part with the voice settings, joins the parts with their
    /// pauses and suppresses a leading transient.
    /// </summary>
    public async Task<byte[]> GenerateAsync(string root, IReadOnlyList<SpeechPart> parts, IProgress<string> progress,
        CancellationToken cancellationToken, IrodoriSettings? settings = null)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            root = Path.GetFullPath(root.Trim());
            settings ??= new IrodoriSettings();
            // Only listed values pass, which matters because the speaker name is also used to
            // build the reference voice file path.
            if (settings.Speaker is not ("business-female" or "clear-female" or "low-female") ||
                settings.Style is not ("standard" or "polite" or "bright" or "calm"))
            {
                throw new InvalidOperationException("Irodoriの話者と感情を選び直してください。");
            }
            FfmpegAudioConverter.ValidateVoiceSettings(settings.Pitch, settings.Speed, settings.Volume);
            ValidateEnvironment(root, settings.Speaker);
            var python = FindPython(root)!;
            // The voice file's write time is part of each part key, so replacing a reference voice
            // invalidates audio that was synthesized with it.
            var referenceTime = File.GetLastWriteTimeUtc(Path.Combine(root, "voices", settings.Speaker + ".wav"));
            var lineKeys = parts.Select(p => JsonSerializer.Serialize(new
                    { Root = root, Python = python, p.Text, settings.Speaker, settings.Style, ReferenceTime = referenceTime })).ToList();
            // Pauses and pitch, speed and volume belong only in this key, because they are applied
            // after synthesis and don't affect the cached raw audio.
            var key = JsonSerializer.Serialize(new { LineKeys = lineKeys, Parts = parts, Settings = settings });
            if (_cacheKey == key && _cache is not null) { progress.Report("作成済みの音声を使用しています。"); return _cache; }
            // The limit counts total characters across all parts, and an empty list is rejected.
            if (parts.Count == 0 || parts.Sum(p => p.Text.Length) > 2000)
            {
                throw new InvalidOperationException("Irodoriの原稿は1〜2,000文字にしてください。長い案内は分けて保存してください。");
            }
            FfmpegAudioConverter.RequireFfmpeg();
            // A 30-minute overall limit, linked with the caller's token; either one cancels the
            // run and kills the worker.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try
            {
                var inputs = new List<byte[]>();
                // This only picks a progress message, and the loop below still looks up each key
                // individually.
                if (lineKeys.All(_lineCache.ContainsKey))
                {
                    progress.Report("作成済みの声に話し方の設定を反映しています。");
                }
                for (var index = 0; index < parts.Count; index++)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (_lineCache.TryGetValue(lineKeys[index], out var cached))
                    {
                        inputs.Add(cached);
                        continue;
                    }
                    var number = index + 1;
                    // Worker status lines are prefixed with the 1-based part position, for example
                    // "2/5: ...".
                    var response = await RequestAsync(root, python, new { text = parts[index].Text, speaker = settings.Speaker, style = settings.Style },
                        status => progress.Report($"{number}/{parts.Count}: {status}"), cancellation.Token);
                    var wav = Convert.FromBase64String(response.GetProperty("wav").GetString()!);
                    // 44 bytes is the size of a canonical WAV header, so a shorter reply cannot
                    // contain audio.
                    if (wav.Length < 44) { throw new InvalidOperationException("Irodoriから音声が返りませんでした。"); }
                    if (_lineCache.Count >= LineCacheLimit) { _lineCache.Clear(); }
                    _lineCache[lineKeys[index]] = wav;
                    inputs.Add(wav);
                }
                var adjusted = new List<byte[]>();
                foreach (var input in inputs) { adjusted.Add(await FfmpegAudioConverter.ResampleForTelephonyAsync(
                    input, cancellation.Token, settings.Pitch, settings.Speed, settings.Volume)); }
                // Pauses are matched to the converted audio by index, one per part.
                var combined = TelephonyWavWriter.ConcatPcmWavsWithSilence(adjusted,
                    parts.Select(part => part.PauseAfterMs).ToList());
                combined = TelephonyWavWriter.SuppressIsolatedLeadingTransient(combined);
                // Checked last so that a run cancelled during joining is neither cached nor
                // returned.
                cancellation.Token.ThrowIfCancellationRequested();
                _cacheKey = key; _cache = combined;
                return combined;
            }
            catch (Exception) when (cancellation.IsCancellationRequested)
            {
                // Any exception raised once a token has fired is treated as cancellation,
                // including pipe errors caused by the kill, and the worker is stopped.
                Stop();
                // Caller cancellation takes precedence over the timeout when both have fired.
                if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
                throw new InvalidOperationException("音声生成が30分以内に完了しませんでした。原稿を短くして再試行してください。");
            }
            catch { Stop(); throw; }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Warms the worker up before first use and follows a change of environment.</summary>
    public async Task<bool> PrepareAsync(string root, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // Uses the same gate as GenerateAsync, so warming up never overlaps a synthesis.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // After disposal this returns false instead of throwing as GenerateAsync does.
            if (_disposed) { return false; }
            root = Path.GetFullPath(root.Trim());
            if (FindPython(root) is not { } python) { return false; }
            // Missing files just mean not ready, and only this exception type is swallowed.
            try { ValidateEnvironment(root, "business-female"); }
            catch (InvalidOperationException) { return false; }
            // Nothing is sent when a prepared, still-running worker matches this root and
            // interpreter.
            if (_prepared && _process is { HasExited: false } && _processRoot == root && _processPython == python) { return true; }
            using var prepareTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, prepareTimeout.Token);
            try
            {
                // The worker's status lines are forwarded directly to progress.
                await RequestAsync(root, python, new { prepare = true }, progress.Report, linked.Token);
                _prepared = true;
                return true;
            }
            catch { Stop(); throw; }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sends one request tagged with a fresh id and reads replies until a final one arrives. Status
    /// lines are forwarded and reading continues, while an error or a different id throws.
    /// Cancelling the token kills the process tree, which ends the pending read.
    /// </summary>
    private async Task<JsonElement> RequestAsync(string root, string python, object payload,
        Action<string> onStatus, CancellationToken token)
    {
        EnsureStarted(root, python);
        // Captured so the kill registration targets this process even if Stop replaces _process.
        var process = _process;
        using var registration = token.Register(() => Kill(process!));
        var id = Guid.NewGuid().ToString("N");
        var json = JsonSerializer.SerializeToNode(payload)!.AsObject();
        json["id"] = id;
        await process!.StandardInput.WriteLineAsync(json.ToJsonString().AsMemory(), token);
        await process.StandardInput.FlushAsync(token);

        while (true)
        {
            // A null line means the worker closed stdout, so the stderr tail is added to the
            // error.
            var line = await process.StandardOutput.ReadLineAsync(token)
                ?? throw new InvalidOperationException("Irodoriが終了しました。環境フォルダーとモデルを確認してください。" + Diagnostics());
            using var document = JsonDocument.Parse(line);
            var reply = document.RootElement;
            if (reply.GetProperty("id").GetString() != id) { throw new InvalidOperationException("Irodoriから対応しない応答を受信しました。"); }
            if (reply.TryGetProperty("error", out var error)) { throw new InvalidOperationException("Irodori: " + error.GetString()); }
            if (reply.TryGetProperty("status", out var status)) { onStatus(status.GetString() ?? ""); continue; }
            // Any successful reply marks the worker as warmed up.
            _prepared = true;
            // Cloned because the parsed document is disposed at the end of this iteration.
            return reply.Clone();
        }
    }

    /// <summary>
    /// Checks the interpreter first, then each required file in order, and reports the first one
    /// missing.
    /// </summary>
    private static void ValidateEnvironment(string root, string speaker)
    {
        if (FindPython(root) is null)
        {
            throw new InvalidOperationException("IrodoriのPython環境がありません。GPU用の.venv、またはCPU用の.venv-cpuを準備してください。");
        }
        var required = new[]
        {
            "Irodori-TTS/irodori_tts/inference_runtime.py", "Irodori-models/model/model.safetensors",
            "Irodori-models/model/tokenizer/tokenizer.json", "Irodori-models/codec/weights.pth", "voices/" + speaker + ".wav"
        };
        foreach (var relative in required)
        {
            if (!File.Exists(Path.Combine(root, relative)))
            {
                throw new InvalidOperationException($"Irodoriの準備が必要です。環境フォルダーを確認してください。\n不足: {relative}\n導入方法は使い方の「Irodori」を参照してください。");
            }
        }
    }

    /// <summary>
    /// Writes the embedded worker script into the work directory and launches the interpreter
    /// unbuffered with the script, the root and this process's id as arguments.
    /// </summary>
    private void EnsureStarted(string root, string python)
    {
        if (_process is { HasExited: false } && _processRoot == root && _processPython == python) { return; }
        Stop();
        Directory.CreateDirectory(_workDirectory);
        var script = Path.Combine(_workDirectory, "IrodoriWorker.py");
        using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("IrodoriWorker.py")
            ?? throw new InvalidOperationException("Irodori連携用ファイルがありません。アプリを入れ直してください。"))
        using (var output = File.Create(script)) { input.CopyTo(output); }
        var start = new ProcessStartInfo(python)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        // UTF-8 is forced on both ends so non-ASCII text survives the pipes, and the BOM-less
        // encoding keeps stray bytes out of the first JSON line.
        start.Environment["PYTHONUTF8"] = "1"; start.Environment["PYTHONIOENCODING"] = "utf-8";
        start.StandardOutputEncoding = Encoding.UTF8;
        start.StandardErrorEncoding = Encoding.UTF8;
        start.ArgumentList.Add("-u"); start.ArgumentList.Add(script); start.ArgumentList.Add(root);
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        // Cleared so diagnostics describe only the new worker.
        lock (_diagnostics) { _diagnostics.Clear(); }
        var process = new Process { StartInfo = start };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) { return; }
            lock (_diagnostics)
            {
                _diagnostics.AppendLine(e.Data);
                // Keeps only the last 6000 characters.
                if (_diagnostics.Length > 6000) { _diagnostics.Remove(0, _diagnostics.Length - 6000); }
            }
        };
        if (!process.Start()) { process.Dispose(); throw new InvalidOperationException("Irodoriを起動できませんでした。"); }
        _process = process;
        _processRoot = root; _processPython = python;
        // Draining stderr asynchronously keeps a full stderr pipe from blocking the worker.
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Begins with a newline so it can be appended directly to an error message.
    /// </summary>
    private string Diagnostics() { lock (_diagnostics) { return Environment.NewLine + _diagnostics; } }

    /// <summary>
    /// Errors from a process that has already exited or cannot be killed are ignored.
    /// </summary>
    private static void Kill(Process process)
    {
        try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Fields are cleared first, so later calls see no worker and PrepareAsync warms up again, and
    /// exit is awaited for at most 3 seconds.
    /// </summary>
    private void Stop()
    {
        var process = _process;
        if (process is null) { return; }
        _process = null;
        _processRoot = null; _processPython = null;
        _prepared = false;
        Kill(process);
        try { process.WaitForExit(3000); } catch (InvalidOperationException) { }
        process.Dispose();
    }

    /// <summary>
    /// Marks the instance disposed and kills the worker. Directory.Delete succeeds only once the
    /// script is gone and the folder is empty, and IO or access errors are ignored.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Stop();
        _cache = null;
        _lineCache.Clear();
        try { File.Delete(Path.Combine(_workDirectory, "IrodoriWorker.py")); Directory.Delete(_workDirectory); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
