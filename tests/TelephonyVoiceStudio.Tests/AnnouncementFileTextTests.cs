/*
 * Checks that AnnouncementFileText.Read returns exactly what Write stored. It also checks that
 * content lacking the marker pair comes back as plain text with no settings.
 */
using TelephonyVoiceStudio.Serialization;
using Xunit;

namespace TelephonyVoiceStudio.Tests;

public class AnnouncementFileTextTests
{
    private const string SettingsMarker = "--- TelephonyVoiceStudio VoiceSettings JSON ---";
    private const string TextMarker = "--- TelephonyVoiceStudio AnnouncementText ---";

    [Fact]
    public void Read_GivesBackWhatWriteStored()
    {
        const string json = "{\n  \"Provider\": \"voicevox\",\n  \"Pitch\": 98\n}";
        // Mixed CRLF and LF breaks and a trailing newline check that the text keeps its own line
        // breaks.
        const string text = "お電話ありがとうございます。\r\n[800]ただいま営業時間外です。\n";

        var (settings, readText) = AnnouncementFileText.Read(AnnouncementFileText.Write(SettingsMarker, json, TextMarker, text), SettingsMarker, TextMarker);

        Assert.Equal(json, settings);
        Assert.Equal(text, readText);
    }

    [Fact]
    public void Read_TakesAFileWithoutBothMarkersAsText()
    {
        Assert.Equal((null, "ただいま営業時間外です。"), AnnouncementFileText.Read("ただいま営業時間外です。", SettingsMarker, TextMarker));
        // The content starts with the settings marker but lacks the text marker, so all of it is
        // returned as text.
        Assert.Equal((null, SettingsMarker + "\n{}"), AnnouncementFileText.Read(SettingsMarker + "\n{}", SettingsMarker, TextMarker));
    }
}
