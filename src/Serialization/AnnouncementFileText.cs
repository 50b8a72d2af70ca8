namespace TelephonyVoiceStudio.Serialization;

/// <summary>
/// The text form of an announcement file: the settings marker line, the settings JSON, the text
/// marker line, then the announcement text.
/// </summary>
internal static class AnnouncementFileText
{
    public static string Write(string settingsMarker, string settingsJson, string textMarker, string text) =>
        string.Join(Environment.NewLine, settingsMarker, settingsJson, textMarker, text);

    /// <summary>
    /// A file without both markers in that order is read as text alone, with no settings.
    /// </summary>
    public static (string? SettingsJson, string Text) Read(string content, string settingsMarker, string textMarker)
    {
        if (!content.StartsWith(settingsMarker, StringComparison.Ordinal))
            return (null, content);
        var textMarkerIndex = content.IndexOf(textMarker, settingsMarker.Length, StringComparison.Ordinal);
        if (textMarkerIndex < 0)
            return (null, content);
        var text = content[(textMarkerIndex + textMarker.Length)..];
        // Only the line break that ends the marker line is dropped; the text keeps its own.
        text = text.StartsWith("\r\n", StringComparison.Ordinal) ? text[2..] : text.StartsWith('\n') ? text[1..] : text;
        return (content[settingsMarker.Length..textMarkerIndex].Trim(), text);
    }
}
