/*
 * Runs the Azure and Google clients against FakeService, so no network is used. FakeService
 * records the last request and its body and answers with a fixed status and fixed bytes. The tests
 * check the URLs, headers and the SSML or JSON each client sends, and that reply audio comes back
 * byte for byte. They also check that a failed status becomes an error carrying the service's
 * text, and how blank parts merge.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TelephonyVoiceStudio.Speech;
using Xunit;

namespace TelephonyVoiceStudio.Tests;

public class CloudSpeechTests
{
    private sealed class FakeService(HttpStatusCode status, byte[] reply) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public string Body { get; private set; } = "";

        /// <summary>
        /// The body is read inside the handler because the clients dispose their request once
        /// SendAsync returns.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new ByteArrayContent(reply) };
        }
    }

    /// <summary>
    /// The angle brackets test XML escaping. The 500 ms pause should become a break, and the zero
    /// pause should add none.
    /// </summary>
    private static readonly IReadOnlyList<SpeechPart> Parts = [new("ご来店<ありがとう>", 500), new("ございます", 0)];

    [Fact]
    public async Task Azure_ListsJapaneseVoicesAndSynthesizesSsmlToWav()
    {
        var list = new FakeService(HttpStatusCode.OK, Encoding.UTF8.GetBytes("""
            [{"ShortName":"ja-JP-NanamiNeural","LocalName":"七海","DisplayName":"Nanami","Gender":"Female","Locale":"ja-JP","StyleList":["chat","customerservice"]},
             {"ShortName":"en-US-AvaNeural","LocalName":"Ava","DisplayName":"Ava","Gender":"Female","Locale":"en-US"}]
            """));
        // The en-US entry must be filtered out, leaving one voice for Single.
        var voice = Assert.Single(await AzureSpeech.ListVoicesAsync(new HttpClient(list), "japaneast", "secret", CancellationToken.None));
        Assert.Equal("https://japaneast.tts.speech.microsoft.com/cognitiveservices/voices/list", list.Request!.RequestUri!.ToString());
        Assert.Equal("secret", list.Request.Headers.GetValues("Ocp-Apim-Subscription-Key").Single());
        Assert.Equal("ja-JP-NanamiNeural", voice.Name);
        Assert.Equal(["chat", "customerservice"], voice.Styles);

        var wav = TestAudio.Tone(24000, 0.1);
        var synthesis = new FakeService(HttpStatusCode.OK, wav);
        // Speed 103, pitch 94 and volume 100 should become +3%, −6% and +0% in the prosody
        // element.
        var audio = await AzureSpeech.SynthesizeAsync(new HttpClient(synthesis), "japaneast", "secret", voice.Name, "customerservice",
            Parts, 103, 94, 100, CancellationToken.None);

        Assert.Equal(wav, audio);
        Assert.Equal("https://japaneast.tts.speech.microsoft.com/cognitiveservices/v1", synthesis.Request!.RequestUri!.ToString());
        Assert.Equal("secret", synthesis.Request.Headers.GetValues("Ocp-Apim-Subscription-Key").Single());
        Assert.Equal("riff-24khz-16bit-mono-pcm", synthesis.Request.Headers.GetValues("X-Microsoft-OutputFormat").Single());
        // Checks the nesting voice, then express-as, then prosody, along with the escaped text and
        // the break.
        Assert.Contains("<voice name=\"ja-JP-NanamiNeural\"><mstts:express-as style=\"customerservice\">" +
            "<prosody rate=\"+3%\" pitch=\"-6%\" volume=\"+0%\">ご来店&lt;ありがとう&gt;<break time=\"500ms\"/>ございます</prosody>", synthesis.Body);
    }

    [Fact]
    public async Task Google_ListsJapaneseVoicesAndSynthesizesSsmlToWav()
    {
        var list = new FakeService(HttpStatusCode.OK, Encoding.UTF8.GetBytes("""
            {"voices":[{"languageCodes":["ja-JP"],"name":"ja-JP-Neural2-B","ssmlGender":"FEMALE"},
                       {"languageCodes":["en-US"],"name":"en-US-Neural2-A","ssmlGender":"MALE"}]}
            """));
        // The & in the key checks that it is escaped in the query string.
        var voice = Assert.Single(await GoogleSpeech.ListVoicesAsync(new HttpClient(list), "k&y", CancellationToken.None));
        Assert.Equal("https://texttospeech.googleapis.com/v1/voices?languageCode=ja-JP&key=k%26y", list.Request!.RequestUri!.AbsoluteUri);
        Assert.Equal("ja-JP-Neural2-B", voice.Name);

        var wav = TestAudio.Tone(24000, 0.1);
        // The fake reply carries the WAV as base64, as the service does, so the equality below
        // checks the decoding.
        var synthesis = new FakeService(HttpStatusCode.OK, Encoding.UTF8.GetBytes($$"""{"audioContent":"{{Convert.ToBase64String(wav)}}"}"""));
        // Speed 200 should give speakingRate 2.0. Pitch and volume 100 give 0 semitones and 0 dB.
        var audio = await GoogleSpeech.SynthesizeAsync(new HttpClient(synthesis), "k&y", voice.Name, Parts, 200, 100, 100, CancellationToken.None);

        Assert.Equal(wav, audio);
        Assert.Equal("https://texttospeech.googleapis.com/v1/text:synthesize?key=k%26y", synthesis.Request!.RequestUri!.AbsoluteUri);
        var body = JsonNode.Parse(synthesis.Body)!;
        Assert.Equal("<speak>ご来店&lt;ありがとう&gt;<break time=\"500ms\"/>ございます</speak>", (string?)body["input"]!["ssml"]);
        Assert.Equal("ja-JP-Neural2-B", (string?)body["voice"]!["name"]);
        Assert.Equal(2.0, (double)body["audioConfig"]!["speakingRate"]!);
        Assert.Equal("LINEAR16", (string?)body["audioConfig"]!["audioEncoding"]);
    }

    [Fact]
    public async Task FailedServiceReply_BecomesAnErrorWithTheServiceMessage()
    {
        var denied = new FakeService(HttpStatusCode.Unauthorized, Encoding.UTF8.GetBytes("invalid key"));

        // A null style is passed so the body can be checked for a missing express-as element.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AzureSpeech.SynthesizeAsync(
            new HttpClient(denied), "japaneast", "wrong", "ja-JP-KeitaNeural", null, Parts, 100, 100, 100, CancellationToken.None));

        // The status code 401 and the body text "invalid key" must both appear in the message.
        Assert.Contains("401", error.Message);
        Assert.Contains("invalid key", error.Message);
        Assert.DoesNotContain("express-as", denied.Body);
    }

    [Fact]
    public void NormalizeParts_DropsBlankPartsAndKeepsTheirPause()
    {
        // The blank middle part is dropped, and its 800 ms pause moves to 本日は, because the larger
        // of 0 and 800 is kept.
        var parts = CloudSpeech.NormalizeParts([new(" 本日は ", 0), new("  ", 800), new("休業です", 0)]);

        Assert.Equal([new SpeechPart("本日は", 800), new SpeechPart("休業です", 0)], parts);
    }
}
