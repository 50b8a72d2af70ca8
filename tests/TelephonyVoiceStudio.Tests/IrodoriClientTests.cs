using System.Buffers.Binary;
using System.Diagnostics;
using TelephonyVoiceStudio.Speech;
using Xunit;

namespace TelephonyVoiceStudio.Tests;

/// <summary>
/// Runs the program's worker on the stand-in engine in stubs/irodori, laid out as a user's
/// Irodori environment.
/// </summary>
public sealed class IrodoriClientTests : IDisposable
{
    private sealed class Recorder : IProgress<string>
    {
        public List<string> Messages { get; } = [];
        /// <summary>
        /// Reports may arrive on whichever thread the client uses, so adding to the list is locked.
        /// </summary>
        public void Report(string value) { lock (Messages) Messages.Add(value); }
    }

    private readonly string _root = Directory.CreateTempSubdirectory("irodori-environment-").FullName;
    private readonly IrodoriClient _client = new();
    private readonly Recorder _progress = new();

    public IrodoriClientTests()
    {
        TestAudio.UseFfmpeg();
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "irodori"))) stubs = Path.GetDirectoryName(stubs)!;
        foreach (var file in Directory.GetFiles(Path.Combine(stubs, "stubs", "irodori"), "*", SearchOption.AllDirectories))
        {
            // Keeps each stub file's relative path, so the copy has the same layout.
            var target = Path.Combine(_root, Path.GetRelativePath(Path.Combine(stubs, "stubs", "irodori"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        Directory.CreateDirectory(Path.Combine(_root, "voices"));
        foreach (var speaker in new[] { "business-female", "clear-female", "low-female" })
            File.WriteAllBytes(Path.Combine(_root, "voices", speaker + ".wav"), TestAudio.Tone(24000, 0.2));
        // Asks python3 for its own full path, so the link points at the real interpreter file.
        using var python = Process.Start(new ProcessStartInfo("python3", "-c \"import sys; print(sys.executable)\"") { RedirectStandardOutput = true })!;
        var executable = python.StandardOutput.ReadToEnd().Trim();
        python.WaitForExit();
        var scripts = Directory.CreateDirectory(Path.Combine(_root, "Irodori-TTS", ".venv", "Scripts")).FullName;
        // The worker looks for python.exe in the Windows-style venv folder, so the link is placed
        // there.
        File.CreateSymbolicLink(Path.Combine(scripts, "python.exe"), executable);
    }

    [Fact]
    public async Task Generate_VoicesEachPartWithItsPauseAndReusesTheLinesWhenOnlyPitchChanges()
    {
        Assert.True(await _client.PrepareAsync(_root, _progress, CancellationToken.None));
        IReadOnlyList<SpeechPart> parts = [new("こんにちは", 300), new("さようなら", 0)];

        var wav = await _client.GenerateAsync(_root, parts, _progress, CancellationToken.None, new IrodoriSettings());

        // The result should be 16-bit mono PCM at 8000 Hz.
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(8000u, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(24)));
        Assert.Equal(16, BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(34)));
        // The stand-in voices 0.12 s a character: 0.6 s, the 0.3 s pause, then 0.6 s.
        Assert.InRange(TestAudio.DataChunk(wav).Length / 2, 12000 - 80, 12000 + 80);
        // The first run voices every line, so the reuse message must not appear yet.
        Assert.DoesNotContain("作成済みの声に話し方の設定を反映しています。", _progress.Messages);

        // Same parts with only pitch raised to 110. The lines should be reused with the new
        // setting applied, and the result must differ.
        var higher = await _client.GenerateAsync(_root, parts, _progress, CancellationToken.None, new IrodoriSettings(Pitch: 110));

        Assert.Contains("作成済みの声に話し方の設定を反映しています。", _progress.Messages);
        Assert.NotEqual(wav, higher);
    }

    [Fact]
    public async Task Generate_ReportsAnUnknownSpeakerAndAnEngineError()
    {
        // No voices file exists for this speaker name.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GenerateAsync(
            _root, [new("こんにちは", 0)], _progress, CancellationToken.None, new IrodoriSettings(Speaker: "unknown-female")));

        // Corrupts the speaker's reference audio so the engine itself fails. Its error must come
        // back prefixed with "Irodori: ".
        File.WriteAllText(Path.Combine(_root, "voices", "low-female.wav"), "not a wave file");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GenerateAsync(
            _root, [new("こんにちは", 0)], _progress, CancellationToken.None, new IrodoriSettings(Speaker: "low-female")));

        Assert.StartsWith("Irodori: ", error.Message);
    }

    public void Dispose()
    {
        _client.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
