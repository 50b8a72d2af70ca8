using System.Net.Http;
using System.Security;
using System.Text;

namespace TelephonyVoiceStudio.Speech;

/// <summary>
/// A cloud voice: the name the service takes, the label shown in the list, and the speaking
/// styles it offers (empty when it has none).
/// </summary>
internal sealed record CloudVoice(string Name, string Label, IReadOnlyList<string> Styles);

internal static class CloudSpeech
{
    /// <summary>
    /// Trims every part and drops the blank ones, moving a dropped part's pause onto the part
    /// before it.
    /// </summary>
    public static IReadOnlyList<SpeechPart> NormalizeParts(IEnumerable<SpeechPart> parts)
    {
        var output = new List<SpeechPart>();
        foreach (var part in parts)
        {
            var text = part.Text.Trim();
            if (text.Length > 0) output.Add(new SpeechPart(text, part.PauseAfterMs));
            else if (output.Count > 0) output[^1] = output[^1] with { PauseAfterMs = Math.Max(output[^1].PauseAfterMs, part.PauseAfterMs) };
        }
        return output;
    }

    /// <summary>
    /// The parts as XML-escaped SSML text, each pause written as a break.
    /// </summary>
    internal static string SsmlText(IReadOnlyList<SpeechPart> parts)
    {
        var ssml = new StringBuilder();
        foreach (var part in parts)
        {
            ssml.Append(SecurityElement.Escape(part.Text));
            if (part.PauseAfterMs > 0) ssml.Append($"<break time=\"{part.PauseAfterMs}ms\"/>");
        }
        return ssml.ToString();
    }

    /// <summary>
    /// Sends the request and returns the reply body; a failed status becomes an error that carries
    /// the service's own message.
    /// </summary>
    internal static async Task<byte[]> SendAsync(HttpClient client, HttpRequestMessage request, string service,
        CancellationToken cancellationToken)
    {
        using var response = await client.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{service} APIエラー: {(int)response.StatusCode} {response.ReasonPhrase} {Encoding.UTF8.GetString(body)}");
        return body;
    }
}
