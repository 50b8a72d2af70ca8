/*
 * Drives the window's voice-engine controls. Choosing a provider rebuilds the controls and fills
 * them with fallback speakers, and local engines are then queried over HTTP to replace those lists
 * with what the engine reports. For the "voicevox" provider the code looks for a running API among
 * candidate endpoints, and can offer to start an installed executable. It records which processes
 * that launch created so it can minimize their windows and later close them. Slider and emotion
 * choices are combined into effective speed, pitch and intonation scales, and the full control
 * state can be saved to or loaded from a per-user JSON file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TelephonyVoiceStudio.Speech;

namespace TelephonyVoiceStudio;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the provider-dependent controls from the selected provider, which defaults to
    /// "voicevox". Shared settings for local engines are applied first. The cloud branch then
    /// overrides them and returns early; otherwise the switch supplies fallback speaker and engine
    /// lists. Any provider value the switch does not name uses the VOICEVOX lists.
    /// </summary>
    private void ApplyProviderUi()
    {
        // Returns without doing anything when any of these named controls is still null, so a call
        // made before they exist changes nothing.
        if (ProviderBox is null || SpeakerBox is null || ApiKeyPanel is null || EndpointPanel is null || EndpointBox is null || ProviderHelpText is null || LicenseNoteText is null) return;
        var provider = GetSelectedValue(ProviderBox, "voicevox");
        // Replaces whatever endpoint the user typed with the provider's default each time the
        // provider is applied.
        EndpointBox.Text = GetDefaultEndpoint(provider);
        bool isIrodori = provider == "irodori";
        EndpointLabel.Text = isIrodori ? "環境フォルダー" : "接続先";
        EndpointBox.ToolTip = isIrodori ? EndpointBox.Text : null;
        SpeakingTab.IsEnabled = true;
        AnnouncementPresetPanel.IsEnabled = !isIrodori;
        DialectPanel.IsEnabled = !isIrodori;
        IntonationSlider.IsEnabled = !isIrodori;
        PitchSlider.IsEnabled = true;
        PitchSlider.ToolTip = null;
        IntonationSlider.ToolTip = null;
        EndingToneBox.IsEnabled = !isIrodori;
        SentencePauseSlider.IsEnabled = !isIrodori;
        SpeakingTab.ToolTip = isIrodori ? "高さ・速さ・音量・改行間を設定できます。抑揚・語尾・句点間・方言は未対応です。" : null;
        AnnouncementPresetPanel.ToolTip = isIrodori ? "このプリセットは他の音声エンジン用です。Irodoriでは話者・感情を選択してください。" : null;
        EngineBox.IsEnabled = !isIrodori;
        EmotionBox.IsEnabled = true;
        EmotionLevelBox.IsEnabled = !isIrodori;
        // The current emotion is read before ItemsSource is replaced, so it can be restored if the
        // new list contains it. For example, "anger" carried over to "irodori" is not in that
        // list, so SelectedIndex becomes -1 and the fallback "" is chosen.
        var currentEmotion = GetSelectedValue(EmotionBox, "");
        EmotionBox.ItemsSource = isIrodori
            ? new[] { new SelectItem("", "標準"), new SelectItem("polite", "丁寧"), new SelectItem("bright", "明るい"), new SelectItem("calm", "穏やか") }
            : [new SelectItem("", "なし"), new SelectItem(DefaultVoiceVoxEmotion, "喜び"), new SelectItem("anger", "怒り"), new SelectItem("sadness", "悲しみ")];
        EmotionBox.SelectedValue = currentEmotion;
        if (EmotionBox.SelectedIndex < 0) EmotionBox.SelectedValue = isIrodori ? "" : DefaultVoiceVoxEmotion;
        EmotionBox.ToolTip = isIrodori
            ? "話し方の指示として生成に反映します。効果は原稿や声によって異なります。変更すると再生成します。"
            : null;
        // Cloud providers disable every local-only control and the emotion controls. Azure reuses
        // the endpoint field for its region. The early return keeps the API key panel visible and
        // skips the local switch.
        bool isCloud = provider is "azure" or "google";
        if (isCloud)
        {
            bool azure = provider == "azure";
            ApiKeyPanel.Visibility = Visibility.Visible;
            EndpointPanel.Visibility = azure ? Visibility.Visible : Visibility.Collapsed;
            EndpointLabel.Text = "リージョン";
            AnnouncementPresetPanel.IsEnabled = false;
            DialectPanel.IsEnabled = false;
            IntonationSlider.IsEnabled = false;
            EndingToneBox.IsEnabled = false;
            SentencePauseSlider.IsEnabled = false;
            EmotionBox.SelectedValue = "";
            EmotionBox.IsEnabled = false;
            EmotionLevelBox.IsEnabled = false;
            EngineBox.IsEnabled = azure;   // Only Azure voices have speaking styles
            SpeakingTab.ToolTip = "高さ・速さ・音量・改行間を設定できます。抑揚・語尾・句点間・方言は未対応です。";
            AnnouncementPresetPanel.ToolTip = "このプリセットはローカルの音声エンジン用です。";
            EngineBox.ToolTip = azure ? "声によっては接客・ニュース等の話し方を選べます。" : null;
            ProviderHelpText.Text = azure
                ? "Microsoft Azure AI Speechを使います。APIキーとリージョン（例: japaneast）を入力すると、日本語の声の一覧を読み込みます。原稿はMicrosoftへ送信されます。"
                : "Google Cloud Text-to-Speechを使います。APIキーを入力すると、日本語の声の一覧を読み込みます。原稿はGoogleへ送信されます。";
            LicenseNoteText.Text = azure
                ? "無料枠（F0）は毎月50万文字。超えると課金されるため、上限やアラートを設定してください。APIキーは保存しません。"
                : "無料枠は声の種類ごとに毎月100万文字等。超えると課金されるため、上限やアラートを設定してください。APIキーは保存しません。";
            // Fallback voices fill the speaker list until a real voice list is loaded, and any
            // saved key for this provider goes into the password box.
            SetCloudVoices(azure ? AzureSpeech.FallbackVoices : GoogleSpeech.FallbackVoices);
            ApiKeyBox.Password = LoadSavedApiKey(provider);
            return;
        }
        ApiKeyPanel.Visibility = Visibility.Collapsed;
        // Clears the password box so a key entered for a cloud provider does not stay in the
        // control after switching to a local engine.
        ApiKeyBox.Clear();
        // "openjtalk" runs as an external command and has no endpoint to enter.
        EndpointPanel.Visibility = provider == "openjtalk" ? Visibility.Collapsed : Visibility.Visible;
        switch (provider)
        {
            case "irodori":
                ProviderHelpText.Text = "女性声と感情を選び、このPCで生成します。「話し方」で高さ・速さ・音量・改行間を調整できます。試聴後の保存は作成済み音声を再利用します。";
                LicenseNoteText.Text = "Irodori：女性声・感情を選択可能。話し方は高さ・速さ・音量・改行間に対応。抑揚・語尾・句点間・方言は未対応です。";
                SetSpeakerItems(new[]
                {
                    new SelectItem("business-female", "落ち着いた女性受付"),
                    new SelectItem("clear-female", "明るく明瞭な女性"),
                    new SelectItem("low-female", "低めで落ち着いた女性")
                });
                SetEngineItems([new SelectItem("irodori-cpu", "ローカル・標準品質")]);
                break;
            case "aivis":
                ProviderHelpText.Text = "AivisSpeechのVOICEVOX互換ローカルAPIを使います。高品質モデル向きです。";
                LicenseNoteText.Text = "AivisSpeechと利用する各モデルの利用規約を確認してください。";
                SetSpeakerItems([new SelectItem("888753760", "AivisSpeech style 888753760")]);
                SetEngineItems([new SelectItem("compatible", "VOICEVOX互換")]);
                break;
            case "coeiroink":
                ProviderHelpText.Text = "COEIROINKのローカルAPIを使います。法人利用可の声もありますがクレジット条件を確認してください。";
                LicenseNoteText.Text = "COEIROINK本体・各話者・キャラクターの利用規約とクレジット条件を確認してください。";
                SetSpeakerItems(_fallbackCoeiroinkSpeakers);
                SetEngineItems([new SelectItem("coeiroink", "coeiroink")]);
                // Runs after the common enable step, so it turns pitch and intonation off for this
                // provider only. The chained assignments give both sliders the same value and
                // tooltip.
                PitchSlider.IsEnabled = IntonationSlider.IsEnabled = false;
                PitchSlider.ToolTip = IntonationSlider.ToolTip = "COEIROINKでは高さ・抑揚を変えるとエンジン内部のエラーになるため、標準のまま使います。";
                break;
            case "stylebert":
                ProviderHelpText.Text = "Style-Bert-VITS2のAPIサーバーを使います。自然さは高めですがモデル導入が必要です。";
                LicenseNoteText.Text = "Style-Bert-VITS2本体と利用モデルごとのライセンスを確認してください。";
                SetSpeakerItems(_fallbackStyleBertSpeakers);
                SetEngineItems([new SelectItem("Neutral", "Neutral"), new SelectItem("Happy", "Happy"), new SelectItem("Sad", "Sad")]);
                break;
            case "openjtalk":
                ProviderHelpText.Text = $"Open JTalkを外部コマンドで使います。{EngineLocations.OpenJTalkRoot} に導入したもの、または環境変数 OPENJTALK_EXE・OPENJTALK_DIC・OPENJTALK_VOICE の指定を使います。";
                LicenseNoteText.Text = "Open JTalk本体、辞書、HTS音声ファイルのライセンスを確認してください（音声meiはCC BY 3.0で、クレジット表記が必要）。";
                // Each discovered voice file path becomes an item value and its file name the
                // label. When no file is found, a single "env" item stands for voices named by
                // environment variables.
                var openJTalkVoices = EngineLocations.OpenJTalkVoices.Select(path => new SelectItem(path, Path.GetFileNameWithoutExtension(path))).ToList();
                SetSpeakerItems(openJTalkVoices.Count > 0 ? openJTalkVoices : [new SelectItem("env", "環境変数の音声")]);
                SetEngineItems([new SelectItem("openjtalk", "Open JTalk")]);
                break;
            default:
                ProviderHelpText.Text = "無料のVOICEVOX/NemoローカルAPIを使い、TTS・話者・感情を選びます。";
                LicenseNoteText.Text = "VOICEVOX/Nemoは音声クレジット等の利用規約を確認してください。";
                SetSpeakerItems(_fallbackVoiceVoxSpeakers, DefaultVoiceVoxSpeaker);
                // Index 1 selects DefaultVoiceVoxEngine, the second item, instead of "natural".
                SetEngineItems([new SelectItem("natural", "natural 自然"), new SelectItem(DefaultVoiceVoxEngine, "emotional 感情")], 1);
                break;
        }
    }

    /// <summary>
    /// Works only for "voicevox" and "aivis", which share the /speakers API. Selections are
    /// captured before any list is replaced so they can be restored. Each style becomes an item
    /// valued by its numeric ID in invariant culture and labelled "speaker style". speakerStyles
    /// maps each speaker name to its styles, and a later speaker with the same name overwrites the
    /// earlier entry.
    /// </summary>
    private async Task LoadVoiceVoxCompatibleSpeakersAsync(string provider)
    {
        if (!IsVoiceVoxCompatibleProvider(provider)) return;
        var previousSpeaker = GetSelectedValue(SpeakerBox, provider == "voicevox" ? DefaultVoiceVoxSpeaker : "");
        var previousEngine = GetSelectedValue(EngineBox, provider == "voicevox" ? "natural" : "compatible");
        var previousEmotion = GetSelectedValue(EmotionBox, "");
        // Uses the endpoint box text, or the provider default when the box is blank.
        var baseUrl = GetEndpoint(GetDefaultEndpoint(provider));
        try
        {
            if (provider == "voicevox")
            {
                // showStatusOnly is true, so this may find or wait for a running API but never
                // prompts to launch one.
                await EnsureVoiceVoxReadyAsync(showStatusOnly: true);
            }
            using var response = await LocalClient.GetAsync(BuildUri(baseUrl, "/speakers"));
            string body = await ReadResponseBodyAsync(response);
            response.EnsureSuccessStatusCode();
            var speakers = new List<SelectItem>();
            var speakerStyles = new Dictionary<string, List<SelectItem>>(StringComparer.Ordinal);
            foreach (var speaker in JsonSerializer.Deserialize<List<SpeakerInfo>>(body) ?? [])
            {
                var styles = new List<SelectItem>();
                foreach (var style in speaker.Styles ?? [])
                {
                    var item = new SelectItem(style.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), style.Name);
                    styles.Add(item);
                    speakers.Add(new(item.Value, $"{speaker.Name} {style.Name}"));
                }
                speakerStyles[speaker.Name] = styles;
            }
            // An empty response leaves the fallback speaker items in place.
            if (speakers.Count > 0)
            {
                if (provider == "voicevox") speakers = OrderBusinessSpeakersFirst(speakers);
                SetSpeakerItems(speakers, previousSpeaker);
            }
            // For "aivis", the engine box lists the names of the speakers that own the selected
            // style ID. The previous engine is restored only if it is among them.
            if (provider == "aivis" && SpeakerBox.SelectedValue is string speakerId)
            {
                var engineValues = speakerStyles.Where(pair => pair.Value.Any(style => style.Value == speakerId)).Select(pair => pair.Key).Distinct().Select(name => new SelectItem(name, name)).ToList();
                if (engineValues.Count > 0)
                {
                    SetEngineItems(engineValues);
                    if (engineValues.Any(item => item.Value == previousEngine)) EngineBox.SelectedValue = previousEngine;
                }
            }
            if (provider == "voicevox")
            {
                // The candidate "emotions" are speaker names from speakerStyles. A name counts if
                // it owns the previously selected style ID, or if one of its style labels matches
                // the speaker box text joined with that style's label. Only names in
                // VoiceVoxEmotions survive. For example, a speaker "happy" owning style "5" is
                // kept when "5" was selected.
                var emotions = speakerStyles
                    .Where(pair =>
                        pair.Value.Any(style => style.Value == previousSpeaker) ||
                        pair.Value.Any(style => speakers.FirstOrDefault(item => item.Value == style.Value)?.Label == $"{SpeakerBox.Text} {style.Label}"))
                    .Select(pair => pair.Key)
                    .Where(name => VoiceVoxEmotions.Contains(name))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                var emotionItems = new List<SelectItem> { new("", "なし") };
                // Known names get Japanese labels; any other accepted name gets the generic
                // emotion label.
                emotionItems.AddRange(emotions.Select(emotion => new SelectItem(
                    emotion,
                    emotion switch
                    {
                        "happy" => "喜び",
                        "sad" => "悲しみ",
                        "angry" => "怒り",
                        "relieved" => "安心",
                        _ => "感情"
                    })));
                EmotionBox.ItemsSource = emotionItems;
                // The previous emotion wins if it is still offered; otherwise
                // DefaultVoiceVoxEmotion is tried. If neither exists, "" (none) is selected.
                var preferredEmotion = !string.IsNullOrEmpty(previousEmotion) && emotionItems.Any(item => item.Value == previousEmotion)
                    ? previousEmotion
                    : DefaultVoiceVoxEmotion;
                EmotionBox.SelectedValue = emotionItems.Any(item => item.Value == preferredEmotion) ? preferredEmotion : "";
                StatusText.Text = $"話者・感情を読み込みました（{speakers.Count}件）。";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            StatusText.Text = $"{provider} が起動していないため、候補を表示しています。";
        }
    }

    /// <summary>
    /// Probes in stages. First it makes one quick check of the configured URL, then one pass over
    /// all candidates, then waits up to 10 s per candidate. Only then does it look for an
    /// executable. With showStatusOnly it stops there; otherwise it asks the user, launches the
    /// executable and polls. It throws if the API never appears.
    /// </summary>
    private async Task EnsureVoiceVoxReadyAsync(bool showStatusOnly)
    {
        string configured = GetEndpoint(DefaultVoiceVoxBaseUrl);
        if (await IsLocalApiAvailableAsync(configured)) return;
        // The configured URL stays first so it keeps priority, and the filter stops it being
        // probed twice.
        string[] candidates = [configured, ..VoiceVoxEndpointCandidates.Where(candidate => !string.Equals(candidate, configured, StringComparison.OrdinalIgnoreCase))];
        foreach (var candidate in candidates)
            if (await IsLocalApiAvailableAsync(candidate)) { EndpointBox.Text = candidate; StatusText.Text = "起動済みのVOICEVOXを検出し、接続先を自動更新しました。"; return; }
        // Each candidate may wait up to 10 s, so with three candidates this stage alone can take
        // about 30 s before it concludes nothing is running.
        foreach (var candidate in candidates)
            if (await WaitForLocalApiAsync(candidate, TimeSpan.FromSeconds(10)))
                { EndpointBox.Text = candidate; StatusText.Text = $"起動済みの {GetProviderLabel(GetSelectedValue(ProviderBox, "voicevox"))} を検出しました。"; return; }
        var executable = FindVoiceVoxExecutable();
        if (showStatusOnly)
        {
            StatusText.Text = "VOICEVOXを検出できませんでした。起動または書き出しの再試行時に自動起動します。";
            return;
        }
        if (executable is null)
        {
            StatusText.Text = "このPCにVOICEVOX/Nemo本体が見つからないため、起動できません。";
            return;
        }
        StatusText.Text = $"VOICEVOXを検出できませんでした。ローカル接続先: {configured}。";
        var answer = MessageBox.Show($"ローカルAPIに接続できません。{Environment.NewLine}接続先: {configured}{Environment.NewLine}API: {BuildUri(configured, "/version")}{Environment.NewLine}このPCの VOICEVOX/Nemo を起動しますか？", "VOICEVOX API", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        StatusText.Text = "VOICEVOXを起動し、API準備完了を待っています…";
        // The snapshot of existing VOICEVOX process IDs and the launch time are what
        // IsVoiceVoxProcessStartedByThisApp later uses to tell new processes from ones already
        // running. The time is taken after Start; the 2-second margin there covers that gap.
        _voiceVoxProcessIdsBeforeLaunch = GetVoiceVoxProcessIds();
        _launchedVoiceVoxProcess = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
        _voiceVoxLaunchStartedAt = DateTime.Now;
        // Minimizing runs fire-and-forget while this method keeps polling.
        _ = MinimizeLaunchedVoiceVoxWindowsAsync(_launchedVoiceVoxProcess);
        // Polls only loopback candidates, every 2 s up to ten times, so about 20 s in all. The
        // status counter reads 2 s on the first pass and 20 s on the last.
        for (int i = 0; i < 10; i++)
        {
            await Task.Delay(2000);
            foreach (var candidate in candidates.Where(IsLocalVoiceVoxApiUrl))
                if (await IsLocalApiAvailableAsync(candidate))
                {
                    EndpointBox.Text = candidate;
                    // Marks the responding API as one this app started.
                    _voiceVoxLaunchedByThisApp = true;
                    StatusText.Text = $"起動済みの {GetProviderLabel(GetSelectedValue(ProviderBox, "voicevox"))} を検出しました。";
                    return;
                }
            StatusText.Text = $"起動を待機中… {i * 2 + 2}秒。実際に接続するURLを探しています。";
        }
        // The message depends on whether any candidate was a loopback address that could have been
        // polled.
        throw new InvalidOperationException(candidates.Any(IsLocalVoiceVoxApiUrl)
            ? $"VOICEVOXを起動しましたが、起動済みの接続先を検出できませんでした。ローカル接続先: {configured}"
            : $"VOICEVOXを起動しましたが、このアプリから接続できるローカルAPIを検出できませんでした。ローカル接続先: {configured}");
    }

    private static bool IsLocalVoiceVoxApiUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback;

    private static Uri BuildUri(string baseUrl, string pathAndQuery) => new(baseUrl.TrimEnd('/') + pathAndQuery);

    private static Task<string> ReadResponseBodyAsync(HttpResponseMessage response) => response.Content.ReadAsStringAsync();

    /// <summary>
    /// Fire-and-forget entry point, so every exception is handled here. It returns early for
    /// providers LocalEngineLauncher does not know. After startup it checks again that the window
    /// is open and the provider unchanged, so a stale result cannot overwrite another provider's
    /// lists.
    /// </summary>
    private async void StartLocalEnginePreparation()
    {
        var provider = GetSelectedValue(ProviderBox, "voicevox");
        if (!LocalEngineLauncher.Engines.ContainsKey(provider)) return;
        try
        {
            // A Progress created on the UI thread posts messages back to it; the _closed check
            // avoids writing to a closed window.
            var progress = new Progress<string>(message => { if (!_closed) StatusText.Text = message; });
            if (!await _engines.EnsureRunningAsync(provider, EndpointBox.Text, progress, _preparationCancellation.Token) ||
                _closed || GetSelectedValue(ProviderBox, "voicevox") != provider)
                return;
            if (IsVoiceVoxCompatibleProvider(provider)) await LoadVoiceVoxCompatibleSpeakersAsync(provider);
            else await LoadLocalEngineSpeakersAsync(provider);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!_closed) StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Handles the non-VOICEVOX local engines. "coeiroink" reads /v1/speakers and values items as
    /// "speakerUuid|styleId". Every other provider reads /models/info and values items as
    /// "modelId|speakerId", recording each value's style names in _styleBertStyles. That map is
    /// added to and overwritten, never cleared here.
    /// </summary>
    private async Task LoadLocalEngineSpeakersAsync(string provider)
    {
        var previousSpeaker = GetSelectedValue(SpeakerBox, "");
        var baseUrl = GetEndpoint(GetDefaultEndpoint(provider));
        try
        {
            var speakers = new List<SelectItem>();
            using var response = await LocalClient.GetAsync(BuildUri(baseUrl, provider == "coeiroink" ? "/v1/speakers" : "/models/info"));
            string body = await ReadResponseBodyAsync(response);
            response.EnsureSuccessStatusCode();
            if (provider == "coeiroink")
            {
                foreach (var speaker in JsonNode.Parse(body)?.AsArray() ?? [])
                    foreach (var style in speaker?["styles"]?.AsArray() ?? [])
                        speakers.Add(new($"{speaker!["speakerUuid"]}|{style!["styleId"]}", $"{speaker["speakerName"]} {style["styleName"]}"));
            }
            else
            {
                // Every speaker of a model shares that model's styles.
                foreach (var (modelId, model) in JsonNode.Parse(body)?.AsObject() ?? [])
                {
                    // Style names are the property names of the model's "style2id" object.
                    var styles = model?["style2id"]?.AsObject().Select(style => style.Key).ToList() ?? [];
                    foreach (var (speakerId, name) in model?["id2spk"]?.AsObject() ?? [])
                    {
                        var value = $"{modelId}|{speakerId}";
                        // A speaker whose name is null is labelled with its composite value.
                        speakers.Add(new(value, name?.ToString() ?? value));
                        _styleBertStyles[value] = styles;
                    }
                }
            }
            // UpdateStyleBertStyleItems runs after the speaker list and style map are updated. The
            // status line reports the count even when it is zero.
            if (speakers.Count > 0) SetSpeakerItems(speakers, previousSpeaker);
            UpdateStyleBertStyleItems();
            StatusText.Text = $"話者を読み込みました（{speakers.Count}件）。";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            StatusText.Text = $"{provider} が起動していないため、候補を表示しています。";
        }
    }

    /// <summary>
    /// Same pattern as local engine preparation, but the endpoint box holds the Irodori environment
    /// folder, and the boolean result chooses between the ready and not-found messages.
    /// </summary>
    private async void StartIrodoriPreparation()
    {
        if (GetSelectedValue(ProviderBox, "voicevox") != "irodori") return;
        try
        {
            var progress = new Progress<string>(message => { if (!_closed) StatusText.Text = message; });
            var ready = await _irodori.PrepareAsync(EndpointBox.Text, progress, _preparationCancellation.Token);
            if (!_closed) StatusText.Text = ready ? "Irodoriの準備ができました。" : "Irodoriの環境が見つかりません。環境フォルダーを確認してください。";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!_closed) StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Probes once a second until the deadline. Each probe may itself take up to 2 s, so a 10 s
    /// timeout can run to roughly 12 s.
    /// </summary>
    private static async Task<bool> WaitForLocalApiAsync(string baseUrl, TimeSpan timeout)
    {
        var until = DateTimeOffset.Now + timeout;
        while (DateTimeOffset.Now < until)
        {
            if (await IsLocalApiAvailableAsync(baseUrl)) return true;
            await Task.Delay(1000);
        }
        return false;
    }

    /// <summary>
    /// The API counts as available when GET /version returns a success status within 2 s.
    /// Connection failures and timeouts return false; other exceptions, such as a malformed base
    /// URL, propagate.
    /// </summary>
    private static async Task<bool> IsLocalApiAvailableAsync(string baseUrl)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var response = await LocalClient.GetAsync(BuildUri(baseUrl, "/version"), timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks per-user installs first, then WinGet links, then both Program Files folders, and
    /// returns the first path that exists, or null.
    /// </summary>
    private static string? FindVoiceVoxExecutable()
    {
        string[] candidates =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VOICEVOX", "VOICEVOX.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VOICEVOX Nemo", "VOICEVOX Nemo.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "VOICEVOX.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "VOICEVOX Nemo.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VOICEVOX", "VOICEVOX.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VOICEVOX Nemo", "VOICEVOX Nemo.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "VOICEVOX", "VOICEVOX.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "VOICEVOX Nemo", "VOICEVOX Nemo.exe")
        ];
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Makes up to 20 attempts 500 ms apart, about 10 s, stopping once any matching process has a
    /// main window to minimize. Refresh is needed because Process caches MainWindowHandle.
    /// </summary>
    private async Task MinimizeLaunchedVoiceVoxWindowsAsync(Process? process)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            bool minimized = false;
            foreach (var target in GetLaunchedVoiceVoxProcesses(process))
            {
                try
                {
                    if (target.HasExited) continue;
                    target.Refresh();
                    if (target.MainWindowHandle == IntPtr.Zero) continue;
                    _ = ShowWindow(target.MainWindowHandle, ShowWindowMinimize);
                    minimized = true;
                }
                catch (InvalidOperationException)
                {
                    // The process may close while Windows is still creating its window.
                }
                finally
                {
                    // The passed process is not disposed because the caller keeps it in
                    // _launchedVoiceVoxProcess; every other enumerated Process is.
                    if (target != process) target.Dispose();
                }
            }
            if (minimized) return;
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// The field is cleared before enumerating so the launched process is not handled again. Each
    /// process gets a close request and 3 s to exit before its whole process tree is killed. Every
    /// enumerated Process, including the launched one, is disposed here.
    /// </summary>
    private void CloseLaunchedVoiceVox()
    {
        var launchedProcess = _launchedVoiceVoxProcess;
        _launchedVoiceVoxProcess = null;
        foreach (var process in GetLaunchedVoiceVoxProcesses(launchedProcess))
        {
            try
            {
                if (process.HasExited) continue;
                process.CloseMainWindow();
                if (!process.WaitForExit(3000) && !process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            finally { process.Dispose(); }
        }
    }

    /// <summary>
    /// Lazy iterator that yields the launched Process first, then any other process judged to be
    /// started by this app. The ID set stops the launched process from being yielded twice.
    /// Non-matching and duplicate Process objects are disposed here; the caller owns what is
    /// yielded.
    /// </summary>
    private IEnumerable<Process> GetLaunchedVoiceVoxProcesses(Process? launchedProcess)
    {
        var returned = new HashSet<int>();
        if (launchedProcess is not null && returned.Add(launchedProcess.Id)) yield return launchedProcess;
        foreach (var process in Process.GetProcesses())
        {
            if (!returned.Add(process.Id))
            {
                process.Dispose();
                continue;
            }
            if (IsVoiceVoxProcessStartedByThisApp(process)) yield return process;
            else process.Dispose();
        }
    }

    /// <summary>
    /// A default launch time means no launch happened, so nothing matches. Otherwise a process
    /// matches when its ID is new since the pre-launch snapshot, its name contains VOICEVOX, and it
    /// started no earlier than 2 s before the recorded launch time. StartTime can throw for exited
    /// or inaccessible processes, which then count as no match.
    /// </summary>
    private bool IsVoiceVoxProcessStartedByThisApp(Process process)
    {
        if (_voiceVoxLaunchStartedAt == default) return false;
        try
        {
            return !_voiceVoxProcessIdsBeforeLaunch.Contains(process.Id) &&
                IsVoiceVoxProcessName(process.ProcessName) &&
                process.StartTime >= _voiceVoxLaunchStartedAt.AddSeconds(-2);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    private static HashSet<int> GetVoiceVoxProcessIds()
    {
        var ids = new HashSet<int>();
        foreach (var process in Process.GetProcesses())
        {
            // Each Process returned by GetProcesses is disposed as soon as its name is checked.
            using (process)
                if (IsVoiceVoxProcessName(process.ProcessName)) ids.Add(process.Id);
        }
        return ids;
    }

    /// <summary>
    /// A case-insensitive substring test, so "voicevox_engine" and "VOICEVOX Nemo" both match.
    /// </summary>
    private static bool IsVoiceVoxProcessName(string processName) => processName.Contains("VOICEVOX", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Materializes the items once, binds them and selects the first. It then switches to
    /// preferredValue only if an item has exactly that value; a blank or absent value keeps the
    /// first item.
    /// </summary>
    private void SetSpeakerItems(IEnumerable<SelectItem> items, string? preferredValue = null)
    {
        var list = items.ToList(); SpeakerBox.ItemsSource = list; SpeakerBox.DisplayMemberPath = nameof(SelectItem.Label); SpeakerBox.SelectedValuePath = nameof(SelectItem.Value); SpeakerBox.SelectedIndex = 0;
        if (!string.IsNullOrWhiteSpace(preferredValue) && list.Any(item => string.Equals(item.Value, preferredValue, StringComparison.Ordinal))) SpeakerBox.SelectedValue = preferredValue;
    }
    private void SetEngineItems(IEnumerable<SelectItem> items, int selectedIndex = 0)
    {
        // The index is clamped into range, so 5 with two items selects index 1; an empty list
        // gives -1.
        var list = items.ToList(); EngineBox.ItemsSource = list; EngineBox.DisplayMemberPath = nameof(SelectItem.Label); EngineBox.SelectedValuePath = nameof(SelectItem.Value); EngineBox.SelectedIndex = list.Count == 0 ? -1 : Math.Clamp(selectedIndex, 0, list.Count - 1);
    }
    /// <summary>
    /// Sorts by the position of the first priority fragment found in the label, case-insensitively.
    /// Labels with no fragment get priority.Length and go last. Ties are ordered by label in the
    /// current culture. For example, a label containing the first fragment gets key 0 and sorts to
    /// the top.
    /// </summary>
    private static List<SelectItem> OrderBusinessSpeakersFirst(List<SelectItem> speakers)
    {
        string[] priority = [
            "No.7 アナウンス",
            "玄野武宏 ノーマル",
            "九州そら ノーマル",
            "青山龍星 ノーマル",
            "夜語トバリ ノーマル",
            "ナースロボ"
        ];
        return speakers.OrderBy(item =>
        {
            int index = Array.FindIndex(priority, key => item.Label.Contains(key, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? priority.Length : index;
        }).ThenBy(item => item.Label, StringComparer.CurrentCulture).ToList();
    }

    private static bool IsVoiceVoxCompatibleProvider(string provider) => provider is "voicevox" or "aivis";

    /// <summary>
    /// Trims whitespace and trailing slashes from the box text, and returns the fallback when the
    /// box is blank.
    /// </summary>
    private string GetEndpoint(string fallback)
    {
        var value = EndpointBox.Text.Trim();
        return string.IsNullOrWhiteSpace(value) ? fallback : value.TrimEnd('/');
    }
    /// <summary>
    /// "azure" defaults to a region name rather than a URL, and "google" to an empty string. The
    /// "irodori" folder is searched for on every call.
    /// </summary>
    private static string GetDefaultEndpoint(string provider) => provider switch
    {
        "irodori" => IrodoriClient.FindEnvironmentRoot(),
        "aivis" => DefaultAivisBaseUrl,
        "coeiroink" => DefaultCoeiroinkBaseUrl,
        "stylebert" => DefaultStyleBertBaseUrl,
        "azure" => "japaneast",
        "google" => "",
        _ => DefaultVoiceVoxBaseUrl
    };
    /// <summary>
    /// Values not listed, including "irodori", get the VOICEVOX/Nemo label.
    /// </summary>
    private static string GetProviderLabel(string provider) => provider switch
    {
        "aivis" => "AivisSpeech",
        "coeiroink" => "COEIROINK",
        "stylebert" => "Style-Bert-VITS2",
        "openjtalk" => "Open JTalk",
        "azure" => "Azure",
        "google" => "Google",
        _ => "VOICEVOX/Nemo"
    };
    /// <summary>
    /// The slider is a percentage, so 110 gives 1.1. This is multiplied by the dialect factor. Only
    /// when the emotional engine and the default emotion are both selected is 0.01 added per level.
    /// For example, with a factor of 1 and level 3 the result is 1.1 + 0.03 = 1.13.
    /// </summary>
    private double GetEffectiveSpeedScale()
    {
        var raw = SpeedSlider.Value / 100.0;
        raw *= GetDialectSpeedMultiplier();
        if (GetSelectedValue(EngineBox, "natural") == DefaultVoiceVoxEngine && GetSelectedValue(EmotionBox, "") == DefaultVoiceVoxEmotion)
            raw += GetEmotionLevel() * 0.01;
        return raw;
    }
    private double GetEffectivePitchScale()
    {
        // Maps the slider so 100 becomes 0 and 150 becomes 0.1, then adds the dialect offset.
        var raw = (PitchSlider.Value - 100.0) / 500.0;
        raw += GetDialectPitchOffset();
        var emotion = GetSelectedValue(EmotionBox, "");
        // Only the emotional engine shifts pitch: +0.004 per level for the default emotion and
        // −0.004 per level for "sadness". For example, "sadness" at level 5 subtracts 0.02.
        if (GetSelectedValue(EngineBox, "natural") == DefaultVoiceVoxEngine)
        {
            var level = GetEmotionLevel();
            raw += emotion switch
            {
                DefaultVoiceVoxEmotion => level * 0.004,
                "sadness" => level * -0.004,
                _ => 0
            };
        }
        return raw;
    }
    /// <summary>
    /// Intonation is scaled by multiplication. Under the emotional engine, "anger" at level 5
    /// multiplies by 1.2, and any emotion not listed, including none, gets a flat 1.03.
    /// </summary>
    private double GetEffectiveIntonationScale()
    {
        var raw = IntonationSlider.Value / 100.0;
        raw *= GetDialectIntonationMultiplier();
        if (GetSelectedValue(EngineBox, "natural") == DefaultVoiceVoxEngine)
        {
            var level = GetEmotionLevel();
            var emotion = GetSelectedValue(EmotionBox, "");
            raw *= emotion switch
            {
                DefaultVoiceVoxEmotion => 1.0 + level * 0.025,
                "anger" => 1.0 + level * 0.040,
                "sadness" => 1.0 - level * 0.025,
                _ => 1.03
            };
        }
        return raw;
    }
    /// <summary>
    /// Falls back to DefaultEmotionLevel when the selected item is not an int, including when
    /// nothing is selected.
    /// </summary>
    private int GetEmotionLevel() => EmotionLevelBox.SelectedItem is int value ? value : DefaultEmotionLevel;

    /// <summary>
    /// Captures the control state into one object. The endpoint is trimmed of whitespace only, not
    /// of trailing slashes as GetEndpoint does.
    /// </summary>
    private VoiceEngineSettings CaptureVoiceEngineSettings() => new()
    {
        Provider = GetSelectedValue(ProviderBox, "voicevox"),
        Endpoint = EndpointBox.Text.Trim(),
        Speaker = GetSelectedValue(SpeakerBox, ""),
        Engine = GetSelectedValue(EngineBox, ""),
        Emotion = GetSelectedValue(EmotionBox, ""),
        EmotionLevel = GetEmotionLevel(),
        Pitch = PitchSlider.Value,
        Speed = SpeedSlider.Value,
        Volume = VolumeSlider.Value,
        Intonation = IntonationSlider.Value,
        EndingTone = GetSelectedValue(EndingToneBox, "natural"),
        SentencePause = SentencePauseSlider.Value,
        LineBreakPause = LineBreakPauseSlider.Value,
        Dialect = GetDialectPreset(),
        AnnouncementVoicePreset = GetAnnouncementVoicePreset(),
        CustomPause = GetCustomPauseValue(),
        OutputProfile = GetSelectedValue(OutputProfileBox, DefaultOutputProfile)
    };

    /// <summary>
    /// A missing file is a silent no-op, and JSON "null" is ignored. Decoding, JSON and I/O errors
    /// from the listed types are shown in the status line, while other exceptions propagate.
    /// </summary>
    private async Task LoadDefaultVoiceEngineSettingsAsync()
    {
        string path = GetDefaultVoiceSettingsPath();
        if (!File.Exists(path)) return;
        try
        {
            string json = await File.ReadAllTextAsync(path, StrictUtf8);
            if (JsonSerializer.Deserialize<VoiceEngineSettings>(json) is { } settings)
            {
                await ApplyVoiceEngineSettingsAsync(settings);
                SetVoiceSettingsDisplaySource("既定設定", path);
                StatusText.Text = "保存済みのデフォルト音声エンジン設定を読み込みました。";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException or JsonException or InvalidOperationException)
        {
            StatusText.Text = $"保存済みデフォルト設定を読み込めませんでした: {ex.Message}";
        }
    }

    /// <summary>
    /// Writes indented JSON with StrictUtf8. File.WriteAllTextAsync does not create directories, so
    /// the folder must exist beforehand.
    /// </summary>
    private static async Task WriteVoiceEngineSettingsAsync(string path, VoiceEngineSettings settings)
    {
        string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, StrictUtf8);
    }

    /// <summary>
    /// Resolves to the per-user roaming ApplicationData folder under a TelephonyVoiceStudio
    /// subfolder.
    /// </summary>
    private static string GetDefaultVoiceSettingsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TelephonyVoiceStudio",
        "default-voice-engine-settings.json");
}
