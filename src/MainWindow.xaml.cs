/*
 * Turns the announcement text into WAV bytes by sending it to the speech backend picked in
 * ProviderBox. RequestSpeechAsync first waits for a locally launched engine to start when the
 * provider has one, then switches on the provider id to a backend method. Each backend checks the
 * text, reads the speaker box and the sliders, and either calls a local HTTP API or runs the Open
 * JTalk executable. Text that carries pauses is split into segments that are voiced one by one and
 * joined with silence. Connection failures and timeouts become InvalidOperationException with a
 * message for the user.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Media;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TelephonyVoiceStudio.Speech;
using static TelephonyVoiceStudio.Converters.FfmpegAudioConverter;

namespace TelephonyVoiceStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// An empty provider selection falls back to "voicevox". Only ids listed in
    /// LocalEngineLauncher.Engines wait for EnsureRunningAsync before synthesis, so the engine is
    /// running before the first request reaches it.
    /// </summary>
    private async Task<byte[]> RequestSpeechAsync()
    {
        var provider = GetSelectedValue(ProviderBox, "voicevox");
        if (LocalEngineLauncher.Engines.ContainsKey(provider))
        {
            // Progress<T> runs this handler on the synchronization context captured when it is
            // built. Messages that arrive after the request finishes (_busy false) or after the
            // window closes are dropped.
            var progress = new Progress<string>(message =>
            {
                if (!_busy || _closed) return;
                StatusText.Text = message;
                PreviewButton.ToolTip = message;
            });
            // When no _speechCancellation source exists, CancellationToken.None is passed and the
            // start-up wait cannot be cancelled.
            await _engines.EnsureRunningAsync(
                provider,
                EndpointBox.Text,
                progress,
                _speechCancellation?.Token ?? CancellationToken.None);
        }

        // voicevox and aivis share one HTTP path and differ only in default speaker and endpoint.
        // Any id not listed here throws.
        return provider switch
        {
            "irodori" => await RequestIrodoriAsync(),
            "voicevox" => await RequestVoiceVoxCompatibleAsync(provider),
            "aivis" => await RequestVoiceVoxCompatibleAsync(provider),
            "coeiroink" => await RequestCoeiroinkAsync(),
            "stylebert" => await RequestStyleBertAsync(),
            "openjtalk" => await RequestOpenJTalkAsync(),
            "azure" or "google" => await RequestCloudAsync(provider),
            _ => throw new InvalidOperationException("TTSの種類を選択してください。")
        };
    }

    /// <summary>
    /// This method is not async: the checks below throw at the call itself, and on success it
    /// returns the client's generation task unchanged.
    /// </summary>
    private Task<byte[]> RequestIrodoriAsync()
    {
        var text = AnnouncementTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("アナウンス文を入力してください。");
        // Each CR- or LF-separated line goes through ParseProsodyLine. If no line yields anything,
        // the input held nothing to speak, as the error message states.
        if (!text.Split('\r', '\n')
                    .SelectMany(ParseProsodyLine)
                    .Any())
            throw new InvalidOperationException("間や語尾の記号だけでは音声を作成できません。読み上げる文章を入力してください。");
        // Prosody segments become SpeechParts that keep their pause length and pass through
        // IrodoriClient.SplitLongParts before generation.
        var parts = IrodoriClient.SplitLongParts(ParseProsodySegments(text)
                                                    .Select(part => new SpeechPart(part.Text, part.PauseAfterMs)));
        var progress = new Progress<string>(message =>
        {
            if (!_busy || _closed) return;
            StatusText.Text = message;
            PreviewButton.ToolTip = message;
        });
        // An empty emotion value is replaced with "standard". The sliders are passed raw, without
        // the clamping the HTTP backends apply.
        var settings = new IrodoriSettings(
            GetSelectedValue(SpeakerBox, "business-female"),
            GetSelectedValue(EmotionBox, "") is { Length: > 0 } emotion ? emotion : "standard",
            PitchSlider.Value,
            SpeedSlider.Value,
            VolumeSlider.Value);
        return _irodori.GenerateAsync(
            EndpointBox.Text,
            parts,
            progress,
            _speechCancellation?.Token ?? CancellationToken.None,
            settings);
    }

    private async Task<byte[]> RequestVoiceVoxCompatibleAsync(string provider)
    {
        var text = AnnouncementTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("アナウンス文を入力してください。");

        // Aivis gets its own fixed default speaker id; every other compatible provider uses
        // DefaultVoiceVoxSpeaker.
        var speaker = GetSelectedValue(SpeakerBox, provider == "aivis" ? "888753760" : DefaultVoiceVoxSpeaker);
        var providerLabel = GetProviderLabel(provider);
        var baseUrl = GetEndpoint(GetDefaultEndpoint(provider));

        try
        {
            // Runs before any segment request. The HttpRequestException and TaskCanceledException
            // handlers below also cover failures it raises.
            await EnsureVoiceVoxReadyAsync(false);
            var segments = ParseProsodySegments(text);
            // The segmented path is used when there is more than one segment or any pause. For two
            // segments where the first has PauseAfterMs 500, wavSegments holds two WAVs and
            // pausesAfter holds [500, 0], matched by index. Segments are synthesized one at a
            // time, in order.
            if (segments.Count > 1 || segments.Any(segment => segment.PauseAfterMs > 0))
            {
                var wavSegments = new List<byte[]>();
                var pausesAfter = new List<int>();
                foreach (var segment in segments)
                {
                    wavSegments.Add(await RequestVoiceVoxCompatibleSegmentAsync(
                        provider, baseUrl, providerLabel, speaker,
                        segment.Text, segment.EndingToneMarkers));
                    pausesAfter.Add(segment.PauseAfterMs);
                }
                return Converters.TelephonyWavWriter.ConcatPcmWavsWithSilence(wavSegments, pausesAfter);
            }

            // If parsing yields no segment, the whole trimmed text is sent with no ending-tone
            // markers.
            var single = segments.FirstOrDefault()
                ?? new ProsodySegment(text, Array.Empty<EndingToneMarker>(), 0);
            return await RequestVoiceVoxCompatibleSegmentAsync(
                provider, baseUrl, providerLabel, speaker,
                single.Text, single.EndingToneMarkers);
        }
        catch (HttpRequestException ex)
        {
            // API errors thrown as InvalidOperationException inside the try are not caught here
            // and pass through unchanged.
            throw new InvalidOperationException(
                $"{providerLabel}を起動してください。ローカルAPI {baseUrl} に接続できません。", ex);
        }
        catch (TaskCanceledException ex)
        {
            // No cancellation token reaches LocalClient.SendAsync in this path, so this handler
            // turns a request that times out into a timeout message.
            throw new InvalidOperationException(
                $"{providerLabel} APIの応答がタイムアウトしました。文章を短くするか、エンジン側の起動状態を確認してください。", ex);
        }
    }

    /// <summary>
    /// Uses the two-step VOICEVOX protocol: POST /audio_query returns a JSON query, the query is
    /// edited, then POST /synthesis with that JSON returns WAV bytes. Each response body is read
    /// before its status check so the server's error text can go into the exception.
    /// </summary>
    private async Task<byte[]> RequestVoiceVoxCompatibleSegmentAsync(
        string provider, string baseUrl, string providerLabel,
        string speaker, string text, IReadOnlyList<EndingToneMarker> endingToneMarkers)
    {
            using var queryRequest = new HttpRequestMessage(HttpMethod.Post,
                BuildUri(baseUrl, $"/audio_query?text={Uri.EscapeDataString(text)}&speaker={Uri.EscapeDataString(speaker)}"));
            using var queryResponse = await LocalClient.SendAsync(queryRequest);
            var queryJson = await queryResponse.Content.ReadAsStringAsync();
            if (!queryResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"{providerLabel} APIエラー: {(int)queryResponse.StatusCode} {queryResponse.ReasonPhrase} {queryJson}");
            }

            var query = JsonNode.Parse(queryJson)?.AsObject()
                ?? throw new InvalidOperationException(providerLabel + " APIの応答を読み取れませんでした。");
            // Every slider-derived value is clamped to a fixed range. A pitch of 0.3 becomes 0.15,
            // and a speed of 5 becomes 4.0.
            query["speedScale"] = Math.Clamp(GetEffectiveSpeedScale(), 0.5, 4.0);
            query["pitchScale"] = Math.Clamp(GetEffectivePitchScale(), -0.15, 0.15);
            query["intonationScale"] = Math.Clamp(GetEffectiveIntonationScale(), 0.5, 2.0);
            // Volume is relative to DefaultVolume: the slider at DefaultVolume gives 1.0, and at
            // three times DefaultVolume gives 3.0, which is clamped to 2.0.
            query["volumeScale"] = Math.Clamp(VolumeSlider.Value / DefaultVolume, 0.5, 2.0);
            // The VOICEVOX default of 24 kHz saves a resampling step in the phone media gateway.
            query["outputSamplingRate"] = 24000;
            // Asks the engine for mono output.
            query["outputStereo"] = false;
            // Runs after the scale fields are set, so any field it writes overrides the values
            // above.
            ApplyVoiceVoxProsodyControls(query, text, endingToneMarkers);

            using var synthesisRequest = new HttpRequestMessage(HttpMethod.Post,
                BuildUri(baseUrl, $"/synthesis?speaker={Uri.EscapeDataString(speaker)}"))
            {
                Content = new StringContent(query.ToJsonString(), Encoding.UTF8, "application/json")
            };
            using var synthesisResponse = await LocalClient.SendAsync(synthesisRequest);
            var audio = await synthesisResponse.Content.ReadAsByteArrayAsync();
            if (!synthesisResponse.IsSuccessStatusCode)
            {
                // On failure the body is an error message rather than audio, so it is decoded as
                // UTF-8 for the exception.
                var error = Encoding.UTF8.GetString(audio);
                throw new InvalidOperationException($"{providerLabel} APIエラー: {(int)synthesisResponse.StatusCode} {synthesisResponse.ReasonPhrase} {error}");
            }

            return audio;
    }

    /// <summary>
    /// Works on the plain announcement text in one request, so no segments or pauses are produced
    /// for COEIROINK.
    /// </summary>
    private async Task<byte[]> RequestCoeiroinkAsync()
    {
        var text = GetPlainAnnouncementText();
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("アナウンス文を入力してください。");

        // The speaker value has the form "uuid|styleId". "abc|3" gives uuid "abc" and style 3.
        // "abc" alone, or a style that is not a number, gives style 0.
        var speakerParts = GetSelectedValue(SpeakerBox, "3c37646f-3881-5374-2a83-149267990abc|0").Split('|');
        var speakerUuid = speakerParts.ElementAtOrDefault(0) ?? "3c37646f-3881-5374-2a83-149267990abc";
        var styleId = int.TryParse(speakerParts.ElementAtOrDefault(1), out var parsedStyleId) ? parsedStyleId : 0;

        var baseUrl = GetEndpoint(DefaultCoeiroinkBaseUrl);
        // Pitch, intonation, phoneme padding and the 44.1 kHz output rate are fixed. Only volume
        // and speed follow the sliders, with the same clamps as the VOICEVOX path.
        var body = new JsonObject
        {
            ["volumeScale"] = Math.Clamp(VolumeSlider.Value / DefaultVolume, 0.5, 2.0),
            ["pitchScale"] = 0.0,
            ["intonationScale"] = 1.0,
            ["prePhonemeLength"] = 0,
            ["postPhonemeLength"] = 0,
            ["outputSamplingRate"] = 44100,
            ["sampledIntervalValue"] = 0,
            ["processingAlgorithm"] = "coeiroink",
            ["speakerUuid"] = speakerUuid,
            ["styleId"] = styleId,
            ["text"] = text,
            ["speedScale"] = Math.Clamp(GetEffectiveSpeedScale(), 0.5, 4.0)
        };
        body["adjustedF0"] = new JsonArray();
        body["prosodyDetail"] = new JsonArray();

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                BuildUri(baseUrl, "/v1/synthesis"));
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // Requests a WAV response; a failure body is still decoded as text below.
            request.Headers.Accept.ParseAdd("audio/wav");

            using var response = await LocalClient.SendAsync(request);
            var audio = await response.Content.ReadAsByteArrayAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"COEIROINK APIエラー: {(int)response.StatusCode} {response.ReasonPhrase} {Encoding.UTF8.GetString(audio)}");
            }

            return audio;
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(
                $"COEIROINKを起動してください。ローカルAPI {baseUrl} に接続できません。", ex);
        }
        catch (TaskCanceledException ex)
        {
            throw new InvalidOperationException("COEIROINK APIの応答がタイムアウトしました。", ex);
        }
    }

    /// <summary>
    /// Style-Bert-VITS2 takes every parameter in the query string of a POST with no body. The
    /// speaker value has the form "modelId|speakerId", and the style comes from EngineBox.
    /// </summary>
    private async Task<byte[]> RequestStyleBertAsync()
    {
        var text = GetPlainAnnouncementText();
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("アナウンス文を入力してください。");

        var speakerParts = GetSelectedValue(SpeakerBox, "0|0").Split('|');
        var modelId = speakerParts.ElementAtOrDefault(0) ?? "0";
        var speakerId = speakerParts.ElementAtOrDefault(1) ?? "0";
        var style = GetSelectedValue(EngineBox, "Neutral");

        // Length is the inverse of speed: speed 2.0 gives 0.5, and speed 0.25 gives 4.0, clamped
        // to 2.0.
        var length = Math.Clamp(1.0 / GetEffectiveSpeedScale(), 0.25, 2.0);
        // Pitch scale is multiplied by 40: 0.05 gives 2.0, and 0.15 gives 6.0, clamped to 4.0.
        var pitch = Math.Clamp(GetEffectivePitchScale() * 40.0, -4.0, 4.0);
        // The volume slider sets style weight here, not loudness: 150 gives 1.5.
        var styleWeight = Math.Clamp(VolumeSlider.Value / 100.0, 0.5, 2.0);

        // Intonation maps linearly to sdp_ratio: 50 or below gives 0, 125 gives 0.5, and 200 or
        // above gives 1.
        var sdpRatio = Math.Clamp((IntonationSlider.Value - 50.0) / 150.0, 0.0, 1.0);
        var baseUrl = GetEndpoint(DefaultStyleBertBaseUrl);
        var path = $"/voice?text={Uri.EscapeDataString(text)}&model_id={Uri.EscapeDataString(modelId)}&speaker_id={Uri.EscapeDataString(speakerId)}&length={length:0.###}&style={Uri.EscapeDataString(style)}&style_weight={styleWeight:0.###}&sdp_ratio={sdpRatio:0.###}&noise=0.6&noisew=0.8&language=JP&auto_split=true&split_interval=0.35&pitch={pitch:0.###}";

        try
        {
            using var response = await LocalClient.PostAsync(BuildUri(baseUrl, path), null);
            var audio = await response.Content.ReadAsByteArrayAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Style-Bert-VITS2 APIエラー: {(int)response.StatusCode} {response.ReasonPhrase} {Encoding.UTF8.GetString(audio)}");
            }

            return audio;
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(
                $"Style-Bert-VITS2 APIサーバーを起動してください。ローカルAPI {baseUrl} に接続できません。", ex);
        }
        catch (TaskCanceledException ex)
        {
            throw new InvalidOperationException("Style-Bert-VITS2 APIの応答がタイムアウトしました。", ex);
        }
    }

    private async Task<byte[]> RequestOpenJTalkAsync()
    {
        // Emptiness is checked on the plain text, while segments below are parsed from the raw
        // text.
        if (string.IsNullOrWhiteSpace(GetPlainAnnouncementText()))
            throw new InvalidOperationException("アナウンス文を入力してください。");

        var exe = Environment.GetEnvironmentVariable("OPENJTALK_EXE");
        var dic = Environment.GetEnvironmentVariable("OPENJTALK_DIC");
        var selectedVoice = GetSelectedValue(SpeakerBox, "env");
        // A chosen voice file is used only if the value is not "env" and the file exists.
        // Otherwise the OPENJTALK_VOICE variable is used.
        var voice = selectedVoice is not null and not "env" && File.Exists(selectedVoice)
            ? selectedVoice
            : Environment.GetEnvironmentVariable("OPENJTALK_VOICE");
        // The executable and dictionary are treated as a pair: if either variable is blank, both
        // come from EngineLocations.
        if (string.IsNullOrWhiteSpace(exe) || string.IsNullOrWhiteSpace(dic))
        {
            exe = EngineLocations.OpenJTalkExe;
            dic = EngineLocations.OpenJTalkDictionary;
        }

        // The first bundled voice is used only when the variable is unset (null). A variable set
        // to whitespace stays and fails the check below.
        voice ??= EngineLocations.OpenJTalkVoices.FirstOrDefault();
        if (!File.Exists(exe) || !Directory.Exists(dic) ||
            string.IsNullOrWhiteSpace(voice) || !File.Exists(voice))
            throw new InvalidOperationException(
                $"Open JTalkが見つかりません。{EngineLocations.OpenJTalkRoot} に導入するか、環境変数 OPENJTALK_EXE、OPENJTALK_DIC、OPENJTALK_VOICE を設定してください。");

        var pauses = ParseProsodySegments(AnnouncementTextBox.Text.Trim())
            .Select(segment => new SpeechPart(segment.Text, segment.PauseAfterMs));
        // Each normalized part runs as its own Open JTalk process, in order. The result is one WAV
        // per part.
        var segments = CloudSpeech.NormalizeParts(pauses);
        var wavs = new List<byte[]>();
        foreach (var segment in segments)
            wavs.Add(await RunOpenJTalkAsync(exe, dic, voice, segment.Text));
        // A single part with no trailing pause is returned as produced. Anything else is joined
        // with the per-part pauses.
        return wavs.Count == 1 && segments[0].PauseAfterMs == 0
            ? wavs[0]
            : Converters.TelephonyWavWriter.ConcatPcmWavsWithSilence(
                wavs, segments.Select(segment => segment.PauseAfterMs).ToList());
    }

    /// <summary>
    /// Exchanges text and audio through uniquely named temp files, because the command line takes
    /// an input file and an output path.
    /// </summary>
    private async Task<byte[]> RunOpenJTalkAsync(string exe, string dic, string voice, string text)
    {
        var inputPath = Path.Combine(Path.GetTempPath(), $"openjtalk-input-{Guid.NewGuid():N}.txt");
        var outputPath = Path.Combine(Path.GetTempPath(), $"openjtalk-output-{Guid.NewGuid():N}.wav");
        // Writes UTF-8 without a byte-order mark, so no BOM bytes reach the input text.
        await File.WriteAllTextAsync(inputPath, text, new UTF8Encoding(false));
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // ArgumentList passes each value as a separate argument, so paths with spaces need no
            // manual quoting.
            startInfo.ArgumentList.Add("-x");
            startInfo.ArgumentList.Add(dic);
            startInfo.ArgumentList.Add("-m");
            startInfo.ArgumentList.Add(voice);
            startInfo.ArgumentList.Add("-ow");
            startInfo.ArgumentList.Add(outputPath);
            startInfo.ArgumentList.Add("-r");
            startInfo.ArgumentList.Add(Math.Clamp(GetEffectiveSpeedScale(), 0.5, 4.0)
                .ToString("0.###"));
            startInfo.ArgumentList.Add("-fm");
            // Pitch scale is multiplied by 50 for -fm: 0.1 gives 5, and 0.3 gives 15, clamped to
            // 10.
            startInfo.ArgumentList.Add(Math.Clamp(GetEffectivePitchScale() * 50.0, -5.0, 10.0)
                .ToString("0.###"));
            startInfo.ArgumentList.Add("-jf");
            // The intonation slider is divided by 100 for -jf: 100 gives 1.0.
            startInfo.ArgumentList.Add(Math.Clamp(IntonationSlider.Value / 100.0, 0.5, 2.0)
                .ToString("0.###"));
            startInfo.ArgumentList.Add(inputPath);

            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Open JTalkを起動できませんでした。");
            // Both streams are drained concurrently before waiting for exit, so the process cannot
            // block on a full pipe buffer while this method waits for it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            // A zero exit code alone is not enough: the output file must exist too. The message
            // includes both streams.
            if (process.ExitCode != 0 || !File.Exists(outputPath))
                throw new InvalidOperationException("Open JTalkの実行に失敗しました。" + stdout + stderr);
            return await File.ReadAllBytesAsync(outputPath);
        }
        finally
        {
            // Runs on success and on failure, so temp files are removed in every case.
            TryDelete(inputPath);
            TryDelete(outputPath);
        }
    }

    /// <summary>
    /// The UI refresh and engine preparation run on every selection change. Only the preset marking
    /// and speaker reload are skipped while _suppressProviderSelectionLoad is set.
    /// </summary>
    private async void ProviderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyProviderUi();
        StartIrodoriPreparation();
        StartLocalEnginePreparation();
        if (_suppressProviderSelectionLoad)
            return;
        MarkAnnouncementVoicePresetCustom();
        var provider = GetSelectedValue(ProviderBox, "voicevox");
        // Speaker lists are reloaded per provider family. Irodori and openjtalk load nothing here.
        if (IsVoiceVoxCompatibleProvider(provider)) await LoadVoiceVoxCompatibleSpeakersAsync(provider);
        else if (provider is "azure" or "google") await LoadCloudVoicesAsync();
        else if (provider is "coeiroink" or "stylebert") await LoadLocalEngineSpeakersAsync(provider);
    }

    /// <summary>
    /// Acts only when Style-Bert is selected and _styleBertStyles has a non-empty style list for
    /// the current speaker. Otherwise EngineBox keeps its items.
    /// </summary>
    private void UpdateStyleBertStyleItems()
    {
        if (GetSelectedValue(ProviderBox, "voicevox") != "stylebert" ||
            !_styleBertStyles.TryGetValue(GetSelectedValue(SpeakerBox, ""), out var styles) ||
            styles.Count == 0)
            return;
        var current = GetSelectedValue(EngineBox, "Neutral");
        // Replaces EngineBox items with the speaker's styles, selecting the first, then passes the
        // previous value to SelectComboBoxValue so a style shared across speakers can stay
        // selected.
        SetEngineItems(styles.Select(style => new SelectItem(style, style)), 0);
        SelectComboBoxValue(EngineBox, current);
    }
}
