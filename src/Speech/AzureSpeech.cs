/*
 * Talks to Azure's text-to-speech REST endpoints for the region the user types. One call lists the
 * Japanese voices; the other sends SSML and returns WAV bytes. Both build the host from the
 * region, send the key in the Ocp-Apim-Subscription-Key header and go through
 * CloudSpeech.SendAsync. A failed status therefore becomes an InvalidOperationException carrying
 * the reply text.
 */
using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;

namespace TelephonyVoiceStudio.Speech;

/// <summary>
/// Azure AI Speech over its REST API, with the key and region the user enters.
/// </summary>
internal static class AzureSpeech
{
    /// <summary>
    /// Candidates shown before a list is loaded. The first entry is the default voice when none is
    /// selected.
    /// </summary>
    public static readonly IReadOnlyList<CloudVoice> FallbackVoices =
    [
        new("ja-JP-NanamiNeural", "Nanami（女性）", ["chat", "customerservice", "cheerful"]),
        new("ja-JP-KeitaNeural", "Keita（男性）", []),
        new("ja-JP-AoiNeural", "Aoi（女性）", []),
        new("ja-JP-DaichiNeural", "Daichi（男性）", []),
        new("ja-JP-MayuNeural", "Mayu（女性）", []),
        new("ja-JP-NaokiNeural", "Naoki（男性）", []),
        new("ja-JP-ShioriNeural", "Shiori（女性）", []),
    ];

    public static async Task<IReadOnlyList<CloudVoice>> ListVoicesAsync(HttpClient client, string region, string key,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{Host(region)}/cognitiveservices/voices/list");
        request.Headers.Add("Ocp-Apim-Subscription-Key", key);
        var body = await CloudSpeech.SendAsync(client, request, "Azure", cancellationToken);
        // Keeps only ja-JP voices. The label reads LocalName（DisplayName・gender), for example
        // 七海（Nanami・女性）, and any gender other than Male is shown as 女性. A voice without StyleList
        // gets no styles, and a reply that is not a JSON array throws.
        return JsonNode.Parse(body)!.AsArray()
            .Where(voice => (string?)voice?["Locale"] == "ja-JP")
            .Select(voice => new CloudVoice(
                (string)voice!["ShortName"]!,
                $"{voice["LocalName"]}（{voice["DisplayName"]}・{((string?)voice["Gender"] == "Male" ? "男性" : "女性")}）",
                voice["StyleList"]?.AsArray().Select(style => (string)style!).ToList() ?? []))
            .ToList();
    }

    /// <summary>
    /// Speed, pitch and volume are percentages where 100 is the voice's own; the reply is RIFF PCM
    /// WAV.
    /// </summary>
    public static async Task<byte[]> SynthesizeAsync(HttpClient client, string region, string key, string voice, string? style,
        IReadOnlyList<SpeechPart> parts, double speed, double pitch, double volume, CancellationToken cancellationToken)
    {
        // Turns a percentage around 100 into a signed offset. 103 gives "+3%", 94 gives "-6%", and
        // 100 gives "+0%" because the zero section also carries the plus sign. Fractions round, so
        // 102.6 gives "+3%".
        static string Percent(double value) => (value - 100).ToString("+0;-0;+0", CultureInfo.InvariantCulture) + "%";
        var prosody = $"<prosody rate=\"{Percent(speed)}\" pitch=\"{Percent(pitch)}\" volume=\"{Percent(volume)}\">{CloudSpeech.SsmlText(parts)}</prosody>";
        // A null or empty style leaves out the express-as element entirely.
        if (!string.IsNullOrEmpty(style))
            prosody = $"<mstts:express-as style=\"{SecurityElement.Escape(style)}\">{prosody}</mstts:express-as>";
        var ssml = "<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xmlns:mstts=\"https://www.w3.org/2001/mstts\" xml:lang=\"ja-JP\">" +
            $"<voice name=\"{SecurityElement.Escape(voice)}\">{prosody}</voice></speak>";
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Host(region)}/cognitiveservices/v1")
        {
            Content = new StringContent(ssml, Encoding.UTF8, "application/ssml+xml")
        };
        request.Headers.Add("Ocp-Apim-Subscription-Key", key);
        // Asks for 24 kHz 16-bit mono PCM in a RIFF container, and those bytes are returned as
        // they arrive.
        request.Headers.Add("X-Microsoft-OutputFormat", "riff-24khz-16bit-mono-pcm");
        request.Headers.UserAgent.ParseAdd("TelephonyVoiceStudio");
        return await CloudSpeech.SendAsync(client, request, "Azure", cancellationToken);
    }

    /// <summary>
    /// The region is trimmed only at its ends. A value that cannot form a host fails when the
    /// request URI is parsed.
    /// </summary>
    private static string Host(string region) => $"https://{region.Trim()}.tts.speech.microsoft.com";
}
