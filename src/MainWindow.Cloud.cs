/*
 * Connects the main window to the Azure and Google cloud voices. It loads a provider's Japanese
 * voice list into the speaker box and requests synthesized audio for the announcement text. Both
 * paths read the key from the password box, keep it in a per-run dictionary and share one static
 * HttpClient. LoadCloudVoicesAsync reports failures in the status line and leaves the speaker list
 * as it was. RequestCloudAsync turns connection failures and timeouts into
 * InvalidOperationException with a message for the user. Style choices come from _cloudVoices, so
 * UpdateCloudStyleItems offers only the default entry until a voice list holds the chosen voice.
 */
using System.Net.Http;
using System.Text.Json;
using TelephonyVoiceStudio.Speech;

namespace TelephonyVoiceStudio;

public partial class MainWindow
{
    /// <summary>
    /// One client serves every cloud request. Its two-minute timeout surfaces as
    /// TaskCanceledException, which RequestCloudAsync reports as a timeout when the user did not
    /// cancel.
    /// </summary>
    private static readonly HttpClient CloudClient = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>
    /// API keys per provider, for this run only: the UI promises that keys are never saved.
    /// </summary>
    private readonly Dictionary<string, string> _apiKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// Gives an empty string for a provider whose key has not been entered during this run.
    /// </summary>
    private string LoadSavedApiKey(string provider) => _apiKeys.GetValueOrDefault(provider, "");

    private void ForgetApiKey(string provider) => _apiKeys.Remove(provider);

    private void SetCloudVoices(IReadOnlyList<CloudVoice> voices)
    {
        // The list is kept so UpdateCloudStyleItems can look up the chosen voice's styles. The
        // current speaker selection is passed along when the box is rebuilt.
        _cloudVoices = voices;
        SetSpeakerItems(voices.Select(voice => new SelectItem(voice.Name, voice.Label)), GetSelectedValue(SpeakerBox, ""));
    }

    private void UpdateCloudStyleItems()
    {
        // Styles are offered only for Azure, so for other providers the engine box is left
        // untouched.
        if (GetSelectedValue(ProviderBox, "voicevox") != "azure") return;
        var voice = _cloudVoices.FirstOrDefault(item => item.Name == GetSelectedValue(SpeakerBox, ""));
        var current = GetSelectedValue(EngineBox, "");
        // The empty value labelled 標準 means no style. A voice missing from _cloudVoices, or no
        // selection at all, yields only that entry.
        SetEngineItems([new SelectItem("", "標準"), .. (voice?.Styles ?? []).Select(style => new SelectItem(style, style))]);
        // Reselects the previous style so that switching voices keeps the choice when the new
        // voice offers it too.
        SelectComboBoxValue(EngineBox, current);
    }

    private async Task LoadCloudVoicesAsync()
    {
        var provider = GetSelectedValue(ProviderBox, "voicevox");
        // Local providers such as VOICEVOX have no cloud list to load.
        if (provider is not ("azure" or "google")) return;
        var key = ApiKeyBox.Password.Trim();
        if (key.Length == 0)
        {
            StatusText.Text = $"{GetProviderLabel(provider)}のAPIキーを入力すると、声の一覧を読み込みます。";
            return;
        }
        // The key is stored before the request, so it is remembered even when loading fails.
        _apiKeys[provider] = key;
        try
        {
            var voices = provider == "azure"
                ? await AzureSpeech.ListVoicesAsync(CloudClient, EndpointBox.Text, key, CancellationToken.None)
                : await GoogleSpeech.ListVoicesAsync(CloudClient, key, CancellationToken.None);
            // An empty Japanese list is raised as an error so the catch below reports it like a
            // network failure and keeps the earlier speaker items.
            if (voices.Count == 0) throw new InvalidOperationException("日本語の声がありません。");
            SetCloudVoices(voices);
            StatusText.Text = $"{GetProviderLabel(provider)}の声を読み込みました（{voices.Count}件）。";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or UriFormatException)
        {
            StatusText.Text = $"{GetProviderLabel(provider)}の声の一覧を読み込めないため、候補を表示しています。{ex.Message}";
        }
    }

    private async Task<byte[]> RequestCloudAsync(string provider)
    {
        var label = GetProviderLabel(provider);
        var key = ApiKeyBox.Password.Trim();
        if (key.Length == 0) throw new InvalidOperationException($"{label}のAPIキーを入力してください。");
        if (string.IsNullOrWhiteSpace(GetPlainAnnouncementText())) throw new InvalidOperationException("アナウンス文を入力してください。");
        _apiKeys[provider] = key;
        // Prosody segments become speech parts. Blank segments are merged away, and their pause
        // moves onto the part before.
        var parts = CloudSpeech.NormalizeParts(ParseProsodySegments(AnnouncementTextBox.Text.Trim())
            .Select(segment => new SpeechPart(segment.Text, segment.PauseAfterMs)));
        var azure = provider == "azure";
        // With no selection, the first fallback is used: ja-JP-NanamiNeural for Azure,
        // ja-JP-Neural2-B for Google.
        var voice = GetSelectedValue(SpeakerBox, (azure ? AzureSpeech.FallbackVoices : GoogleSpeech.FallbackVoices)[0].Name);
        // Without a cancellation source, only the client's timeout can end the request early.
        var token = _speechCancellation?.Token ?? CancellationToken.None;
        try
        {
            return azure
                ? await AzureSpeech.SynthesizeAsync(CloudClient, EndpointBox.Text, key, voice, GetSelectedValue(EngineBox, ""),
                    parts, SpeedSlider.Value, PitchSlider.Value, VolumeSlider.Value, token)
                : await GoogleSpeech.SynthesizeAsync(CloudClient, key, voice,
                    parts, SpeedSlider.Value, PitchSlider.Value, VolumeSlider.Value, token);
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException)
        {
            throw new InvalidOperationException($"{label}に接続できません。ネットワーク、APIキー、リージョンを確認してください。", ex);
        }
        catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
        {
            throw new InvalidOperationException($"{label} APIの応答がタイムアウトしました。", ex);
        }
    }
}
