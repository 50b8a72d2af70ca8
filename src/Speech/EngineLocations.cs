using System.IO;

namespace TelephonyVoiceStudio.Speech;

/// <summary>
/// Where the engines put in place for this program live on this PC, beside the Irodori
/// environment. Every member reads the disk when used, so an engine installed while the program
/// runs is found.
/// </summary>
internal static class EngineLocations
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelephonyVoiceStudio", "engines");

    public static string? AivisSpeechExe => Existing(Path.Combine(Root, "AivisSpeech-Engine", "run.exe"));

    public static string? CoeiroinkExe => Existing(Path.Combine(Root, "COEIROINK", "engine", "engine.exe"));

    public static string StyleBertRoot => Path.Combine(Root, "Style-Bert-VITS2");

    public static string? StyleBertPython => Existing(Path.Combine(StyleBertRoot, "venv", "Scripts", "python.exe"));

    public static string OpenJTalkRoot => Path.Combine(Root, "open_jtalk");

    public static string OpenJTalkExe => Path.Combine(OpenJTalkRoot, "open_jtalk.exe");

    public static string OpenJTalkDictionary => Path.Combine(OpenJTalkRoot, "dic");

    public static IReadOnlyList<string> OpenJTalkVoices => Directory.Exists(OpenJTalkRoot)
        ? Directory.GetFiles(OpenJTalkRoot, "*.htsvoice", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase).ToList()
        : [];

    private static string? Existing(string path) => File.Exists(path) ? path : null;
}
