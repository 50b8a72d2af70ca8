/*
 * Talks to Google Cloud Text-to-Speech v1, sending the API key as an escaped query parameter. One
 * call lists the Japanese voices; the other posts SSML in a JSON body and decodes the base64
 * audioContent of the reply. Replies go through CloudSpeech.SendAsync, so a failed status becomes
 * an InvalidOperationException with the service's text.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace TelephonyVoiceStudio.Speech;

/// <summary>
/// Google Cloud Text-to-Speech over its REST API, with the API key the user enters.
/// </summary>
internal static class GoogleSpeech
{
    private const string BaseUrl = "https://texttospeech.googleapis.com/v1";

    /// <summary>
    /// The first entry is the default voice when none is selected. None of these voices carries
    /// styles.
    /// </summary>
    public static readonly IReadOnlyList<CloudVoice> FallbackVoices =
    [
        new("ja-JP-Neural2-B", "Neural2-B（女性）", []),
        new("ja-JP-Neural2-C", "Neural2-C（男性）", []),
        new("ja-JP-Neural2-D", "Neural2-D（男性）", []),
        new("ja-JP-Wavenet-A", "Wavenet-A（女性）", []),
        new("ja-JP-Wavenet-C", "Wavenet-C（男性）", []),
        new("ja-JP-Standard-A", "Standard-A（女性）", []),
    ];

    public static async Task<IReadOnlyList<CloudVoice>> ListVoicesAsync(HttpClient client, string key, CancellationToken cancellationToken)
    {
        // Escaping sends a key such as k&y as k%26y, so it stays one query value.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/voices?languageCode=ja-JP&key={Uri.EscapeDataString(key)}");
        var body = await CloudSpeech.SendAsync(client, request, "Google", cancellationToken);
        // A reply without voices gives an empty list. A voice is kept when any of its language
        // codes is ja-JP. The label drops the ja-JP- prefix and adds the gender, so
        // ja-JP-Neural2-B with FEMALE becomes Neural2-B（女性).
        return (JsonNode.Parse(body)?["voices"]?.AsArray() ?? [])
            .Where(voice => voice?["languageCodes"]?.AsArray().Any(code => (string?)code == "ja-JP") == true)
            .Select(voice => new CloudVoice(
                (string)voice!["name"]!,
                ((string)voice["name"]!).Replace("ja-JP-", "", StringComparison.Ordinal) + (string?)voice["ssmlGender"] switch
                {
                    "FEMALE" => "（女性）",
                    "MALE" => "（男性）",
                    _ => ""
                },
                []))
            .ToList();
    }

    /// <summary>
    /// Speed, pitch and volume are percentages where 100 is the voice's own. They become the
    /// service's rate, semitones and decibels. LINEAR16 comes back as a WAV file with its header.
    /// </summary>
    public static async Task<byte[]> SynthesizeAsync(HttpClient client, string key, string voice,
        IReadOnlyList<SpeechPart> parts, double speed, double pitch, double volume, CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["input"] = new JsonObject { ["ssml"] = $"<speak>{CloudSpeech.SsmlText(parts)}</speak>" },
            ["voice"] = new JsonObject { ["languageCode"] = "ja-JP", ["name"] = voice },
            ["audioConfig"] = new JsonObject
            {
                ["audioEncoding"] = "LINEAR16",
                ["sampleRateHertz"] = 24000,
                ["speakingRate"] = Math.Clamp(speed / 100, 0.25, 4.0),
                ["pitch"] = Math.Clamp(12 * Math.Log2(pitch / 100), -20, 20),
                ["volumeGainDb"] = Math.Clamp(20 * Math.Log10(volume / 100), -96, 16)
            }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/text:synthesize?key={Uri.EscapeDataString(key)}")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        var reply = JsonNode.Parse(await CloudSpeech.SendAsync(client, request, "Google", cancellationToken));
        // A reply without audioContent throws here. A value that is not base64 makes Convert throw
        // FormatException.
        return Convert.FromBase64String((string?)reply?["audioContent"]
            ?? throw new InvalidOperationException("Google APIの応答に音声がありません。"));
    }
}
