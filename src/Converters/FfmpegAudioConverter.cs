/*
 * Runs an external ffmpeg process to turn WAV audio into telephone audio in one of two ways.
 * ResampleForTelephonyAsync applies the pitch, speed and volume chain built by VoiceFilter and
 * returns 8 kHz mono 16-bit PCM WAV. ConvertPcmWavToNakayoAac first reads the input duration from
 * its WAV header, then encodes 8 kHz mono AAC-LC in ADTS and checks the result's header and
 * average bitrate. Both write the input to a uniquely named temp file, run the executable found by
 * FindFfmpegExecutable, read the output file back and delete both temp files in finally. Standard
 * output and error are read while waiting, so ffmpeg cannot stall on a full pipe.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelephonyVoiceStudio.Converters;

internal static class FfmpegAudioConverter
{
    /// <summary>
    /// 600 seconds is ten minutes, compared with the duration read from the WAV header.
    /// </summary>
    private const double NakayoMaxSeconds = 600;

    internal static string RequireFfmpeg() => FindFfmpegExecutable()
        ?? throw new InvalidOperationException("Irodoriの電話用変換にはffmpegが必要です。使い方に従ってffmpegをインストールしてください。");

    /// <summary>
    /// All three values are percentages where 100 means unchanged; IsFinite rejects NaN, which
    /// would otherwise pass because every comparison with NaN is false.
    /// </summary>
    internal static void ValidateVoiceSettings(double pitch, double speed, double volume)
    {
        if (!double.IsFinite(pitch) || pitch is < 50 or > 200
            || !double.IsFinite(speed) || speed is < 50 or > 400
            || !double.IsFinite(volume) || volume is < 50 or > 200)
            throw new InvalidOperationException("高さは50〜200%、速さは50〜400%、音量は50〜200%で指定してください。");
    }

    /// <summary>
    /// Number prints up to eight decimals with a '.' separator whatever the current culture. For
    /// pitch 150, speed 100 and volume 120 the result is asetrate=72000, atempo=0.66666667,
    /// volume=1.2, the limiter and then the 8 kHz resample.
    /// </summary>
    internal static string VoiceFilter(double pitch, double speed, double volume)
    {
        static string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
        ValidateVoiceSettings(pitch, speed, volume);

        var filters = new List<string>();
        // asetrate relabels the 48 kHz samples at a scaled rate, which moves pitch and playback
        // speed together by pitch/100; resampling to 48000 first fixes the base rate.
        if (pitch != 100)
            filters.Add("aresample=48000,asetrate=" + Number(48000d * pitch / 100));

        // One atempo filter covers only 0.5 to 2, so a tempo outside that is split over several.
        var tempo = speed / pitch;
        // Dividing by pitch undoes the speed change asetrate already made. Speed 400 with pitch 50
        // gives 8, which becomes three atempo=2 filters and leaves 1, so no further atempo is
        // added.
        for (; tempo > 2; tempo /= 2) filters.Add("atempo=2");
        for (; tempo < 0.5; tempo /= 0.5) filters.Add("atempo=0.5");
        // The tolerance keeps floating-point residue from adding a useless atempo near 1.
        if (Math.Abs(tempo - 1) > 0.000001) filters.Add("atempo=" + Number(tempo));

        if (volume != 100) filters.Add("volume=" + Number(volume / 100));
        // Only a raised volume needs the level held below 1.
        if (volume > 100) filters.Add("alimiter=limit=0.98:level=false:latency=true");
        // Last before 8 kHz, so sound pushed out of band by the changes above does not alias.
        filters.Add("aresample=8000:filter_size=64:phase_shift=10:cutoff=0.90");
        return string.Join(",", filters);
    }

    internal static async Task<byte[]> ResampleForTelephonyAsync(byte[] sourceWav, CancellationToken cancellationToken,
        double pitch = 100, double speed = 100, double volume = 100)
    {
        var filter = VoiceFilter(pitch, speed, volume);
        var directory = Path.GetTempPath();
        // Separate GUIDs keep concurrent calls from sharing temp files.
        var source = Path.Combine(directory, $"telephony-irodori-source-{Guid.NewGuid():N}.wav");
        var target = Path.Combine(directory, $"telephony-irodori-8k-{Guid.NewGuid():N}.wav");
        try
        {
            await File.WriteAllBytesAsync(source, sourceWav, cancellationToken);
            var start = new ProcessStartInfo(RequireFfmpeg()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            // With -v error, stderr holds only errors, which are appended to the failure message.
            foreach (var argument in new[] { "-v", "error", "-y", "-i", source, "-af", filter, "-ac", "1", "-c:a", "pcm_s16le", target })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpegを起動できませんでした。");
            // The registration kills ffmpeg if cancellation arrives while its output is still
            // being read.
            using var registration = cancellationToken.Register(() => TryKill(process));
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            try { await process.WaitForExitAsync(cancellationToken); }
            catch (OperationCanceledException cancel)
            {
                // The wait without a token makes sure ffmpeg has exited before finally deletes its
                // files; the capture rethrows the original cancellation with its stack trace.
                TryKill(process);
                await process.WaitForExitAsync();
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cancel).Throw();
            }
            await output;
            var standardError = await error;
            // This catches a cancellation that arrived after ffmpeg had already exited.
            cancellationToken.ThrowIfCancellationRequested();
            // A zero exit code alone is not trusted; the output file must also exist.
            if (process.ExitCode != 0 || !File.Exists(target))
                throw new InvalidOperationException("電話用の音声変換に失敗しました。" + standardError);
            return await File.ReadAllBytesAsync(target, cancellationToken);
        }
        finally
        {
            TryDelete(source);
            TryDelete(target);
        }
    }

    /// <summary>
    /// Converts to the ADTS/AAC-LC format of NAKAYO NYC-X system responses by running ffmpeg.exe.
    /// </summary>
    public static byte[] ConvertPcmWavToNakayoAac(byte[] sourceWav)
    {
        // The duration is checked before ffmpeg is located or started, so an over-long input fails
        // without spawning a process.
        var sourceDurationSeconds = GetPcmWavDurationSeconds(sourceWav);
        if (sourceDurationSeconds > NakayoMaxSeconds)
            throw new InvalidOperationException(
                "NAKAYO NYC-Xに追加できるシステム応答メッセージは10分以下です。アナウンス文を短くしてから保存してください。");

        var ffmpeg = FindFfmpegExecutable()
            ?? throw new InvalidOperationException(
                "NAKAYO NYC-X向けAACを作成するには ffmpeg.exe が必要です。" +
                "ffmpegをインストールするか、アプリと同じフォルダに ffmpeg.exe を置いてください。");

        var temporaryDirectory = Path.GetTempPath();
        var sourceWavPath = Path.Combine(temporaryDirectory, $"telephony-voice-aac-source-{Guid.NewGuid():N}.wav");
        var aacPath = Path.Combine(temporaryDirectory, $"telephony-voice-nakayo-nyc-x-{Guid.NewGuid():N}.aac");
        File.WriteAllBytes(sourceWavPath, sourceWav);

        try
        {
            // AAC-LC, 8 kHz and mono are all given explicitly.
            var start = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                ArgumentList =
                {
                    "-y",
                    "-i", sourceWavPath,
                    "-vn",
                    "-ar", "8000",
                    "-b:a", "24k",
                    "-ac", "1",
                    "-c:a", "aac",
                    "-profile:a", "aac_low",
                    "-f", "adts",
                    aacPath
                }
            };

            using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg.exeを起動できませんでした。");
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            // The calling thread blocks for up to five minutes; on timeout the process tree is
            // killed.
            if (!process.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
            {
                TryKill(process);
                throw new InvalidOperationException("ffmpeg.exeによるAAC変換がタイムアウトしました。");
            }

            // These block until the concurrent reads have drained both pipes.
            var output = standardOutput.GetAwaiter().GetResult();
            var error = standardError.GetAwaiter().GetResult();
            if (process.ExitCode != 0 || !File.Exists(aacPath))
                throw new InvalidOperationException("ffmpeg.exeによるAAC変換に失敗しました。" + Environment.NewLine + output + error);

            var aac = File.ReadAllBytes(aacPath);
            ValidateNakayoAac(aac, sourceDurationSeconds);
            return aac;
        }
        finally
        {
            TryDelete(sourceWavPath);
            TryDelete(aacPath);
        }
    }

    /// <summary>
    /// Candidates are tried in order: the app folder, the WinGet links folder, then each PATH
    /// entry. The first file that exists wins, and null means none was found.
    /// </summary>
    private static string? FindFfmpegExecutable()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft",
                "WinGet",
                "Links",
                "ffmpeg.exe")
        };
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return candidate;

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // PATH entries may be wrapped in quotes, which would make the combined path wrong.
                var candidate = Path.Combine(directory.Trim('"'), "ffmpeg.exe");
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException)
            {
                // PATH can hold invalid entries; only such an entry is skipped.
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the duration of the PCM audio from the WAV header rather than assuming a fixed format.
    /// </summary>
    private static double GetPcmWavDurationSeconds(byte[] wav)
    {
        // 44 bytes is the size of a minimal header; "RIFF" must sit at offset 0 and "WAVE" at
        // offset 8.
        if (wav.Length < 44 || Ascii(wav, 0, 4) != "RIFF" || Ascii(wav, 8, 4) != "WAVE")
            throw new InvalidOperationException("NAKAYO NYC-X向けAAC変換の入力WAVを読み込めませんでした。");

        int? fmtOffset = null;
        uint fmtSize = 0;
        uint dataSize = 0;
        // Chunks begin after the 12-byte RIFF header. Each one has a 4-byte id and a 4-byte size,
        // and odd sizes are padded by one byte, so a size of 17 moves the offset 8 + 18 bytes on.
        var offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var id = Ascii(wav, offset, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(offset + 4, 4));
            var contentOffset = offset + 8;
            // A chunk that runs past the array ends the walk, but chunks found before it keep
            // their values.
            if (contentOffset + size > wav.Length) break;
            // If an id repeats, the later chunk overwrites the earlier one.
            if (id == "fmt ") { fmtOffset = contentOffset; fmtSize = size; }
            else if (id == "data") dataSize = size;
            offset = contentOffset + (int)size + ((int)size % 2);
        }

        if (fmtOffset is null || fmtSize < 16 || dataSize == 0)
            throw new InvalidOperationException("NAKAYO NYC-X向けAAC変換の入力WAVに必要なチャンクがありません。");

        // In the fmt body, bytes 4 to 7 hold the sample rate and bytes 8 to 11 hold the byte rate.
        var fmt = wav.AsSpan(fmtOffset.Value);
        var sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.Slice(4, 4));
        var byteRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.Slice(8, 4));
        if (sampleRate == 0 || byteRate == 0)
            throw new InvalidOperationException("NAKAYO NYC-X向けAAC変換の入力WAV形式が不正です。");

        // For example, 16 kHz mono 16-bit audio has a byte rate of 32000, so a 320000-byte data
        // chunk lasts 10 seconds.
        return (double)dataSize / byteRate;
    }

    private static void ValidateNakayoAac(byte[] aac, double sourceDurationSeconds)
    {
        // Seven bytes is the ADTS header without CRC.
        if (aac.Length < 7) throw new InvalidOperationException("ffmpeg.exeが作成したAACファイルが空、または短すぎます。");
        // The header must start with the 12-bit ADTS sync word, all ones.
        if (aac[0] != 0xff || (aac[1] & 0xf0) != 0xf0)
            throw new InvalidOperationException("ffmpeg.exeが作成したAACファイルがADTS形式ではありません。");

        // The profile field stores the object type minus one, so 1 means AAC-LC. Sampling index 11
        // is 8000 Hz, and the 3-bit channel field is split across bytes 2 and 3.
        var objectType = (aac[2] >> 6) & 0x03;
        var sampleRateIndex = (aac[2] >> 2) & 0x0f;
        var channelConfiguration = ((aac[2] & 0x01) << 2) | ((aac[3] >> 6) & 0x03);
        if (objectType != 1 || sampleRateIndex != 11 || channelConfiguration != 1)
            throw new InvalidOperationException("ffmpeg.exeが作成したAACファイルがNAKAYO NYC-X指定のAAC-LC / 8kHz / monoではありません。");

        // The estimate uses the whole file, headers included, against the source duration; the
        // 0.001 floor avoids dividing by zero. A 60-second source that yields 180000 bytes gives
        // 24000 bps, inside the 12000 to 55000 window.
        var averageBitsPerSecond = aac.Length * 8d / Math.Max(sourceDurationSeconds, 0.001);
        if (averageBitsPerSecond < 12000 || averageBitsPerSecond > 55000)
            throw new InvalidOperationException("ffmpeg.exeが作成したAACファイルのビットレートがNAKAYO NYC-X指定の範囲から外れている可能性があります。");
    }

    private static string Ascii(byte[] bytes, int offset, int count) =>
        Encoding.ASCII.GetString(bytes, offset, count);

    private static void TryKill(Process process)
    {
        // Errors from a process that has already exited or cannot be accessed are ignored.
        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
    }

    internal static void TryDelete(string path)
    {
        // A missing file is skipped, and IO or permission errors are ignored so cleanup in finally
        // never throws over the real result.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
