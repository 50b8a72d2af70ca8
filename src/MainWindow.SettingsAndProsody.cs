/*
 * Turns saved voice settings and announcement files into window state, and back again. It also
 * converts rendered audio for each telephony output profile and reads pause and ending-tone
 * markers out of the announcement text. A settings object from a JSON file, or from the settings
 * block of an announcement file, goes through ApplyVoiceEngineSettingsAsync. That method picks the
 * provider, loads its speaker list, and only then selects the speaker and the other controls. Two
 * suppression flags are held around groups of programmatic changes and reset in finally blocks.
 * ParseProsodySegments splits the text into segments with pauses and tone markers, which
 * ApplyVoiceVoxProsodyControls later applies to an audio query's accent phrases.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelephonyVoiceStudio.Converters;
using TelephonyVoiceStudio.Serialization;
using TelephonyVoiceStudio.Speech;

namespace TelephonyVoiceStudio;

public partial class MainWindow : Window
{
    private async Task ApplyVoiceEngineSettingsAsync(VoiceEngineSettings settings)
    {
        // A blank provider falls back to "voicevox" before the check against the provider list.
        var provider = string.IsNullOrWhiteSpace(settings.Provider)
            ? "voicevox"
            : settings.Provider;
        // The status message is built before provider is reassigned, so it names the engine that
        // was asked for. Endpoint, speaker, engine and emotion are cleared because they belonged
        // to that engine, and blank values are left alone by SelectComboBoxValue or replaced by
        // the provider default.
        if (!ProviderBox.Items.OfType<SelectItem>().Any(item => item.Value == provider))
        {
            StatusText.Text = $"音声設定のエンジン「{provider}」は現在使えないため、{(IrodoriClient.IsInstalled ? "Irodori" : "VOICEVOX")}に切り替えました。";
            provider = IrodoriClient.IsInstalled ? "irodori" : "voicevox";
            settings = settings with
            {
                Provider = provider,
                Endpoint = "",
                Speaker = "",
                Engine = "",
                Emotion = ""
            };
        }

        // The flag is raised only around the programmatic provider selection, and finally clears
        // it even if ApplyProviderUi throws.
        _suppressProviderSelectionLoad = true;
        try
        {
            SelectComboBoxValue(ProviderBox, provider);
            ApplyProviderUi();
        }
        finally
        {
            _suppressProviderSelectionLoad = false;
        }
        // This runs after the provider UI is applied, so a blank endpoint gets the default for the
        // provider that was finally chosen.
        EndpointBox.Text = string.IsNullOrWhiteSpace(settings.Endpoint)
            ? GetDefaultEndpoint(provider)
            : settings.Endpoint;

        // The speaker lists are loaded before SpeakerBox is set below, because a value that isn't
        // among the loaded items can't be selected. Any other provider loads nothing here.
        if (IsVoiceVoxCompatibleProvider(provider))
        {
            await LoadVoiceVoxCompatibleSpeakersAsync(provider);
        }
        else if (provider is "coeiroink" or "stylebert")
        {
            await LoadLocalEngineSpeakersAsync(provider);
        }
        else if (provider is "azure" or "google")
        {
            await LoadCloudVoicesAsync();
        }

        SelectComboBoxValue(SpeakerBox, settings.Speaker);
        SelectComboBoxValue(EngineBox, settings.Engine);
        SelectComboBoxValue(EmotionBox, settings.Emotion);
        // An emotion level of zero or below takes the default, and anything else is held to 1 to
        // 4.
        SelectEmotionLevel(settings.EmotionLevel);
        SelectComboBoxValue(EndingToneBox, string.IsNullOrWhiteSpace(settings.EndingTone) ? "natural" : settings.EndingTone);
        SelectComboBoxValue(OutputProfileBox, string.IsNullOrWhiteSpace(settings.OutputProfile) ? DefaultOutputProfile : settings.OutputProfile);
        ApplyOutputProfileUi();
        // While this flag is set, MarkAnnouncementVoicePresetCustom returns at once, so the slider
        // and dialect changes below don't reset the preset. The preset is set last inside the
        // block.
        _suppressAnnouncementPresetTracking = true;
        try
        {
            SetDialectPreset(settings.Dialect);
            // NaN or infinite values take the named default, and finite values are clamped to the
            // slider's own Minimum and Maximum.
            PitchSlider.Value = ClampSliderValue(PitchSlider, settings.Pitch, DefaultPitch);
            SpeedSlider.Value = ClampSliderValue(SpeedSlider, settings.Speed, DefaultSpeed);
            VolumeSlider.Value = ClampSliderValue(VolumeSlider, settings.Volume, DefaultVolume);
            IntonationSlider.Value = ClampSliderValue(IntonationSlider, settings.Intonation, DefaultIntonation);
            SentencePauseSlider.Value = ClampSliderValue(SentencePauseSlider, settings.SentencePause, DefaultSentencePause);
            LineBreakPauseSlider.Value = ClampSliderValue(LineBreakPauseSlider, settings.LineBreakPause, DefaultLineBreakPause);
            SetAnnouncementVoicePreset(settings.AnnouncementVoicePreset);
        }
        finally
        {
            _suppressAnnouncementPresetTracking = false;
        }
        // The same 0 to 5000 ms range is used by GetCustomPauseValue and by pause markers in the
        // text.
        CustomPauseBox.Text = Math.Clamp(settings.CustomPause, 0, 5000).ToString();
        UpdateSliderLabels();
    }

    private async void OpenAnnouncementButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "アナウンス文を開く", Filter = "アナウンス文 (*.txt)|*.txt|すべてのファイル (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Read splits the file at the two markers. A null settingsJson means the file carries
            // no settings block, and only the text is loaded.
            var (settingsJson, text) = AnnouncementFileText.Read(
                await File.ReadAllTextAsync(dialog.FileName, StrictUtf8), AnnouncementSettingsMarker, AnnouncementTextMarker);
            // A JSON literal null deserializes to null, so no settings are applied. The settings
            // are applied before the text is placed in the box.
            if (settingsJson is not null && JsonSerializer.Deserialize<VoiceEngineSettings>(settingsJson) is { } settings)
                await ApplyVoiceEngineSettingsAsync(settings);
            AnnouncementTextBox.Text = text;
            _announcementFilePath = dialog.FileName;
            UpdateLoadedFileLabels();
            StatusText.Text = $"アナウンス文を開きました: {dialog.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException or JsonException or InvalidOperationException)
        {
            // Decoding errors from StrictUtf8 and malformed JSON end up here as well as file
            // errors, and the fields already set stay as they were.
            StatusText.Text = $"アナウンス文を開けませんでした: {ex.Message}";
        }
    }

    private async void SaveAnnouncementButton_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name is taken from the last opened or saved announcement, or from the
        // default name.
        var dialog = new SaveFileDialog
        {
            Title = "アナウンス文を保存",
            Filter = "アナウンス文 (*.txt)|*.txt",
            FileName = Path.GetFileName(_announcementFilePath ?? "アナウンス文.txt"),
            AddExtension = true,
            DefaultExt = ".txt",
        };
        if (dialog.ShowDialog(this) != true) return;
        // The settings are captured from the controls at save time, so the file stores what the
        // window shows now.
        var content = new AnnouncementFileContent(AnnouncementTextBox.Text, CaptureVoiceEngineSettings());
        try
        {
            // The file is written with the same StrictUtf8 encoding and markers that the open
            // handler reads, with the settings JSON indented ahead of the text.
            await File.WriteAllTextAsync(dialog.FileName, AnnouncementFileText.Write(
                AnnouncementSettingsMarker,
                JsonSerializer.Serialize(content.Settings, new JsonSerializerOptions { WriteIndented = true }),
                AnnouncementTextMarker,
                content.Text), StrictUtf8);
            _announcementFilePath = dialog.FileName;
            UpdateLoadedFileLabels();
            StatusText.Text = $"アナウンス文を音声設定と一緒に保存しました: {dialog.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = $"アナウンス文を保存できませんでした: {ex.Message}";
        }
    }

    private async void OpenVoiceSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "音声設定を開く", Filter = "音声設定 (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // A file holding the JSON literal null throws here, and the catch below reports it
            // like any other read failure.
            var settings = JsonSerializer.Deserialize<VoiceEngineSettings>(await File.ReadAllTextAsync(dialog.FileName, StrictUtf8))
                ?? throw new InvalidOperationException("音声設定がありません。");
            await ApplyVoiceEngineSettingsAsync(settings);
            _voiceSettingsFilePath = dialog.FileName;
            SetVoiceSettingsDisplaySource("設定ファイル", dialog.FileName);
            StatusText.Text = $"音声設定を読み込みました: {dialog.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException or JsonException or InvalidOperationException)
        {
            StatusText.Text = $"音声設定を読み込めませんでした: {ex.Message}";
        }
    }

    private async void SaveVoiceSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "音声設定を保存",
            Filter = "音声設定 (*.json)|*.json",
            FileName = Path.GetFileName(_voiceSettingsFilePath ?? "音声設定.json"),
            AddExtension = true,
            DefaultExt = ".json",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            await WriteVoiceEngineSettingsAsync(dialog.FileName, CaptureVoiceEngineSettings());
            _voiceSettingsFilePath = dialog.FileName;
            SetVoiceSettingsDisplaySource("設定ファイル", dialog.FileName);
            StatusText.Text = $"音声設定を保存しました: {dialog.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = $"音声設定を保存できませんでした: {ex.Message}";
        }
    }

    private async void SaveDefaultVoiceSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var path = GetDefaultVoiceSettingsPath();
        try
        {
            // The settings folder is created first. Directory.CreateDirectory does nothing if the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await WriteVoiceEngineSettingsAsync(path, CaptureVoiceEngineSettings());
            SetVoiceSettingsDisplaySource("既定設定", path);
            StatusText.Text = "現在の音声設定を既定として保存しました。次回の起動時に読み込みます。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = $"既定の音声設定を保存できませんでした: {ex.Message}";
        }
    }

    private void InsertPauseButton_Click(object sender, RoutedEventArgs e)
    {
        // The "[n]" form matches what TryReadPauseMarker parses. For example, with the caret at 3
        // and a value of 500, "[500]" is inserted and the caret moves to 8, just past the marker.
        var marker = $"[{GetCustomPauseValue()}]";
        var caret = AnnouncementTextBox.CaretIndex;
        AnnouncementTextBox.Text = AnnouncementTextBox.Text.Insert(caret, marker);
        AnnouncementTextBox.CaretIndex = caret + marker.Length;
        AnnouncementTextBox.Focus();
    }

    private int GetCustomPauseValue()
    {
        // Text that doesn't parse gives 500, and parsed values are clamped. For example, "9000"
        // gives 5000 and "-20" gives 0.
        return int.TryParse(CustomPauseBox.Text.Trim(), out var value)
            ? Math.Clamp(value, 0, 5000)
            : 500;
    }

    private static double ClampSliderValue(Slider slider, double value, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            value = fallback;
        }

        return Math.Clamp(value, slider.Minimum, slider.Maximum);
    }

    private static void SelectComboBoxValue(ComboBox comboBox, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Setting SelectedValue is tried first. If it doesn't take, the loop compares each item by
        // ordinal string: SelectItem by its Value, int items by ToString (3 gives "3") and plain
        // strings as they are. The first match is selected.
        comboBox.SelectedValue = value;
        if (comboBox.SelectedValue as string == value)
        {
            return;
        }

        for (var index = 0; index < comboBox.Items.Count; index++)
        {
            var itemValue = comboBox.Items[index] switch
            {
                SelectItem item => item.Value,
                int number => number.ToString(),
                string text => text,
                _ => null
            };
            if (string.Equals(itemValue, value, StringComparison.Ordinal))
            {
                comboBox.SelectedIndex = index;
                return;
            }
        }
    }

    private string GetAnnouncementVoicePreset()
    {
        // A named preset is reported only while every compared control still matches that preset's
        // settings. Otherwise the result is "custom", and so it is for an unknown value or a
        // preset without settings.
        var presetValue = GetSelectedValue(AnnouncementVoicePresetBox, "custom");
        if (string.Equals(presetValue, "custom", StringComparison.Ordinal))
        {
            return "custom";
        }

        var preset = _announcementVoicePresets.FirstOrDefault(item =>
            string.Equals(item.Value, presetValue, StringComparison.Ordinal));
        if (preset?.Settings is null)
        {
            return "custom";
        }

        return DoesCurrentVoiceSettingsMatch(preset.Settings) ? presetValue : "custom";
    }

    private void SetAnnouncementVoicePreset(string preset)
    {
        // A blank value, or one that names no known preset, selects "custom".
        var value = string.IsNullOrWhiteSpace(preset) ? "custom" : preset;
        if (!_announcementVoicePresets.Any(item => string.Equals(item.Value, value, StringComparison.Ordinal)))
        {
            value = "custom";
        }

        AnnouncementVoicePresetBox.SelectedValue = value;
    }

    private void MarkAnnouncementVoicePresetCustom()
    {
        // This also returns when the preset box doesn't exist yet.
        if (_suppressAnnouncementPresetTracking || AnnouncementVoicePresetBox is null)
        {
            return;
        }

        SetAnnouncementVoicePreset("custom");
    }

    private bool DoesCurrentVoiceSettingsMatch(VoiceEngineSettings settings)
    {
        return string.Equals(GetSelectedValue(ProviderBox, "voicevox"), settings.Provider, StringComparison.Ordinal) &&
            string.Equals(NormalizeEndpoint(EndpointBox.Text), NormalizeEndpoint(settings.Endpoint), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(GetSelectedValue(SpeakerBox, ""), settings.Speaker, StringComparison.Ordinal) &&
            string.Equals(GetSelectedValue(EngineBox, ""), settings.Engine, StringComparison.Ordinal) &&
            string.Equals(GetSelectedValue(EmotionBox, ""), settings.Emotion, StringComparison.Ordinal) &&
            GetEmotionLevel() == settings.EmotionLevel &&
            IsClose(PitchSlider.Value, settings.Pitch) &&
            IsClose(SpeedSlider.Value, settings.Speed) &&
            IsClose(VolumeSlider.Value, settings.Volume) &&
            IsClose(IntonationSlider.Value, settings.Intonation) &&
            string.Equals(GetSelectedValue(EndingToneBox, "natural"), settings.EndingTone, StringComparison.Ordinal) &&
            IsClose(SentencePauseSlider.Value, settings.SentencePause) &&
            IsClose(LineBreakPauseSlider.Value, settings.LineBreakPause) &&
            string.Equals(GetDialectPreset(), settings.Dialect, StringComparison.Ordinal) &&
            string.Equals(GetSelectedValue(OutputProfileBox, DefaultOutputProfile), settings.OutputProfile, StringComparison.Ordinal);
    }

    private static string NormalizeEndpoint(string endpoint)
    {
        return endpoint.Trim().TrimEnd('/');
    }

    private static bool IsClose(double left, double right)
    {
        return Math.Abs(left - right) < 0.001;
    }

    private OutputAudioProfile GetSelectedOutputProfile()
    {
        // With no profile selected, this falls back to the default profile. First throws if that
        // profile is not in _outputProfiles.
        return (OutputProfileBox.SelectedItem as OutputAudioProfile)
            ?? _outputProfiles.First(profile => profile.Value == DefaultOutputProfile);
    }

    private void ApplyOutputProfileUi()
    {
        // It returns early while any of these controls is still null.
        if (OutputProfileBox is null || OutputProfileHelpText is null || OutputFormatText is null)
        {
            return;
        }

        var profile = GetSelectedOutputProfile();
        OutputProfileHelpText.Text = profile.Description;
        OutputFormatText.Text = profile.FormatSummary;
        SaveButton.Content = profile.SaveButtonText;
        // It reads Badges at indexes 0 to 3, so each profile's Badges must hold at least four
        // entries.
        OutputBadge1Text.Text = profile.Badges[0];
        OutputBadge2Text.Text = profile.Badges[1];
        OutputBadge3Text.Text = profile.Badges[2];
        OutputBadge4Text.Text = profile.Badges[3];

        if (OutputPathTextBox is not null)
        {
            // The output path follows the profile's extension, and a blank path is left blank.
            OutputPathTextBox.Text = EnsureOutputPathExtension(OutputPathTextBox.Text, profile.DefaultExtension);
        }
    }

    private static byte[] ConvertForOutputProfile(byte[] sourceWav, OutputAudioProfile outputProfile)
    {
        // Each listed profile except the last runs ConvertPcmWav. All but the default profile then
        // go through the size and duration checks. "nakayo-nyc-x" goes through the FFmpeg AAC
        // conversion with no checks, and any other value throws.
        return outputProfile.Value switch
        {
            DefaultOutputProfile => TelephonyWavWriter.ConvertPcmWav(sourceWav),
            "ntt-zx2" => EnsureOutputProfileSize(TelephonyWavWriter.ConvertPcmWav(sourceWav), outputProfile),
            "ntt-a1-vmgw" => EnsureOutputProfileSize(TelephonyWavWriter.ConvertPcmWav(sourceWav), outputProfile),
            "nec-aspire" => EnsureOutputProfileSize(TelephonyWavWriter.ConvertPcmWav(sourceWav), outputProfile),
            "nec-aspire-vrs-101-200" => EnsureOutputProfileSize(TelephonyWavWriter.ConvertPcmWav(sourceWav), outputProfile),
            "nec-aspire-ringtone" => EnsureOutputProfileSize(TelephonyWavWriter.ConvertPcmWav(sourceWav), outputProfile),
            "saxa-platia-optys-guidance" => EnsureOutputProfileSize(TelephonyWavWriter.ConvertPcmWav(sourceWav), outputProfile),
            "saxa-platia-optys-melody" => EnsureOutputProfileSize(TelephonyWavWriter.ConvertPcmWav(sourceWav), outputProfile),
            "nakayo-nyc-x" => FfmpegAudioConverter.ConvertPcmWavToNakayoAac(sourceWav),
            _ => throw new InvalidOperationException($"{outputProfile.Label} の出力形式はまだ実装されていません。マニュアルで音声データ仕様を確認してください。")
        };
    }

    private static byte[] EnsureOutputProfileSize(byte[] convertedAudio, OutputAudioProfile outputProfile)
    {
        // A null limit skips this check.
        if (outputProfile.MaxFileSizeBytes is not null &&
            convertedAudio.Length > outputProfile.MaxFileSizeBytes.Value)
        {
            throw new InvalidOperationException(
                $"{outputProfile.Label} に登録できるファイルサイズは {FormatBytes(outputProfile.MaxFileSizeBytes.Value)} 以下です。アナウンス文を短くしてから保存してください。");
        }

        if (outputProfile.MaxDurationSeconds is not null)
        {
            var dataBytes = ReadWavDataBytes(convertedAudio);
            // The limit is counted at 8000 data bytes per second. For example, a 60 s limit allows
            // 480000 bytes in the data chunk.
            var maximumDataBytes = outputProfile.MaxDurationSeconds.Value * 8000;
            if (dataBytes > maximumDataBytes)
            {
                throw new InvalidOperationException(
                    $"{outputProfile.Label} に登録できる音声の長さは {FormatSeconds(outputProfile.MaxDurationSeconds.Value)} 以下です。アナウンス文を短くしてから保存してください。");
            }
        }

        return convertedAudio;
    }

    private static int ReadWavDataBytes(byte[] wav)
    {
        // A buffer of fewer than 44 bytes, or one without the RIFF and WAVE tags, is rejected
        // before any chunk is read.
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            throw new InvalidOperationException("変換後WAVを確認できませんでした。");
        }

        // Chunks start after the 12-byte RIFF header. Each has a 4-byte id and a little-endian
        // 4-byte size, and odd sizes are followed by one pad byte. A "LIST" chunk of size 25
        // therefore moves the offset on by 8 + 25 + 1 = 34.
        var offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var chunkId = Encoding.ASCII.GetString(wav, offset, 4);
            var chunkSize = BitConverter.ToUInt32(wav, offset + 4);
            if (chunkId == "data")
            {
                // This returns the size the data chunk declares, not the number of bytes that
                // follow it. The checked cast throws OverflowException for sizes above
                // int.MaxValue.
                return checked((int)chunkSize);
            }

            offset += 8 + checked((int)chunkSize) + (int)(chunkSize % 2);
        }

        throw new InvalidOperationException("変換後WAVにdataチャンクがありません。");
    }

    private static string FormatBytes(int bytes)
    {
        // Sizes under 1 MiB are shown in whole KB, so 512000 gives "500KB".
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024}KB";
        }

        var megabytes = bytes / 1024d / 1024d;
        // Values within 0.05 of a whole number show as that number, and others get one decimal.
        // For example, 10485760 gives "10MB" and 1572864 gives "1.5MB".
        return Math.Abs(megabytes - Math.Round(megabytes)) < 0.05
            ? $"{(int)Math.Round(megabytes)}MB"
            : $"{megabytes:0.#}MB";
    }

    private static string FormatSeconds(int seconds)
    {
        // Whole minutes are shown in minutes and anything else in seconds. For example, 120 gives
        // "2分" and 90 gives "90秒".
        return seconds % 60 == 0 ? $"{seconds / 60}分" : $"{seconds}秒";
    }

    private static string EnsureOutputPathExtension(string outputPath, string extension)
    {
        // Extensions are compared without case, so ".WAV" already counts as ".wav" and the path is
        // left unchanged.
        if (string.IsNullOrWhiteSpace(outputPath) ||
            string.Equals(Path.GetExtension(outputPath), extension, StringComparison.OrdinalIgnoreCase))
        {
            return outputPath;
        }

        return Path.ChangeExtension(outputPath, extension);
    }

    private void SelectEmotionLevel(int level)
    {
        // Zero or negative levels take the default, and others are clamped to 1 to 4, so 7 becomes
        // 4.
        level = Math.Clamp(level <= 0 ? DefaultEmotionLevel : level, 1, 4);
        EmotionLevelBox.SelectedItem = level;
    }

    private string GetDialectPreset()
    {
        // The radios are checked in a fixed order. If none is checked, or they are still null, the
        // result is "standard".
        if (DialectKantoRadio?.IsChecked == true)
        {
            return "kanto";
        }

        if (DialectKansaiRadio?.IsChecked == true)
        {
            return "kansai";
        }

        if (DialectOtherRadio?.IsChecked == true)
        {
            return "other";
        }

        return "standard";
    }

    private void SetDialectPreset(string preset)
    {
        // null and unknown values select the standard radio, which mirrors GetDialectPreset's
        // default.
        switch (preset)
        {
            case "kanto":
                DialectKantoRadio.IsChecked = true;
                break;
            case "kansai":
                DialectKansaiRadio.IsChecked = true;
                break;
            case "other":
                DialectOtherRadio.IsChecked = true;
                break;
            default:
                DialectStandardRadio.IsChecked = true;
                break;
        }
    }

    private double GetDialectSpeedMultiplier()
    {
        // Gives a speed factor for each dialect. Standard and any other value give the neutral
        // 1.0.
        return GetDialectPreset() switch
        {
            "kanto" => 0.98,
            "kansai" => 1.03,
            "other" => 1.02,
            _ => 1.0
        };
    }

    private double GetDialectPitchOffset()
    {
        // Gives a pitch offset for each dialect. Standard gives 0.0, which leaves pitch unchanged.
        return GetDialectPreset() switch
        {
            "kanto" => -0.002,
            "kansai" => 0.008,
            "other" => 0.012,
            _ => 0.0
        };
    }

    private double GetDialectIntonationMultiplier()
    {
        // Gives an intonation factor for each dialect. Standard gives 1.0.
        return GetDialectPreset() switch
        {
            "kanto" => 0.92,
            "kansai" => 1.12,
            "other" => 1.22,
            _ => 1.0
        };
    }

    private void ApplyVoiceVoxProsodyControls(JsonObject query, string segmentText, IReadOnlyList<EndingToneMarker> endingToneMarkers)
    {
        // A query without an accent_phrases array is left unchanged.
        if (query["accent_phrases"] is not JsonArray phrases)
        {
            return;
        }

        // Entries that are not JSON objects are skipped, and the list keeps phrase indexes in step
        // with those used by the marker mapping.
        var accentPhrases = phrases.OfType<JsonObject>().ToList();
        foreach (var phrase in accentPhrases)
        {
            AdjustPhrasePause(phrase);
        }

        // With no inline arrows, the tone chosen in EndingToneBox is applied to the last phrase.
        // With "natural", AdjustEndingTone leaves it unchanged.
        if (endingToneMarkers.Count == 0)
        {
            AdjustEndingTone(accentPhrases.LastOrDefault(), GetSelectedValue(EndingToneBox, "natural"));
            return;
        }

        var adjustedPhraseIndexes = ApplyInlineEndingToneMarkers(accentPhrases, segmentText, endingToneMarkers);
        var fallbackTone = GetSelectedValue(EndingToneBox, "natural");
        // The box's tone is applied to the last phrase only if it isn't "natural" and no inline
        // marker already reached that phrase, so an inline arrow wins.
        if (fallbackTone != "natural" &&
            accentPhrases.Count > 0 &&
            !adjustedPhraseIndexes.Contains(accentPhrases.Count - 1))
        {
            AdjustEndingTone(accentPhrases[^1], fallbackTone);
        }
    }

    private void AdjustPhrasePause(JsonObject phrase)
    {
        if (phrase["pause_mora"] is not JsonObject pauseMora)
        {
            return;
        }

        // The slider value is read as a percentage. For example, 150 gives 1.5, and 40 gives 0.6
        // because of the clamp.
        var multiplier = Math.Clamp(SentencePauseSlider.Value / 100.0, 0.6, 2.2);
        ScaleJsonNumber(pauseMora, "vowel_length", multiplier, 0.02, 2);
        ScaleJsonNumber(pauseMora, "consonant_length", multiplier, 0, 2);
    }

    private static HashSet<int> ApplyInlineEndingToneMarkers(
        IReadOnlyList<JsonObject> phrases,
        string segmentText,
        IReadOnlyList<EndingToneMarker> endingToneMarkers)
    {
        var adjustedPhraseIndexes = new HashSet<int>();
        // An empty phrase list or blank text leaves every phrase as it was.
        if (phrases.Count == 0 || string.IsNullOrWhiteSpace(segmentText))
        {
            return adjustedPhraseIndexes;
        }

        var phraseMoraCounts = phrases.Select(CountSpokenMoras).ToList();
        var totalMoras = phraseMoraCounts.Sum();
        // If no mora has a pitch, there is nothing to map offsets onto, so no marker is applied.
        if (totalMoras <= 0)
        {
            return adjustedPhraseIndexes;
        }

        foreach (var marker in endingToneMarkers)
        {
            var markerOffset = Math.Clamp(marker.TextOffset, 0, segmentText.Length);
            // The marker's character offset is mapped to a mora position in the same proportion.
            // For example, with 20 moras and 10 characters, a marker at offset 5 gives ceil(20 *
            // 0.5) = 10. An offset of 0 still gives 1.
            var targetMora = Math.Max(1, (int)Math.Ceiling(totalMoras * (markerOffset / (double)Math.Max(1, segmentText.Length))));
            var cumulativeMoras = 0;

            for (var phraseIndex = 0; phraseIndex < phrases.Count; phraseIndex++)
            {
                cumulativeMoras += phraseMoraCounts[phraseIndex];
                // The first phrase whose running mora count reaches the target gets the tone, and
                // the last phrase catches anything that rounding pushes past the end.
                if (cumulativeMoras >= targetMora || phraseIndex == phrases.Count - 1)
                {
                    AdjustEndingTone(phrases[phraseIndex], marker.Mode);
                    adjustedPhraseIndexes.Add(phraseIndex);
                    break;
                }
            }
        }

        return adjustedPhraseIndexes;
    }

    private static int CountSpokenMoras(JsonObject phrase)
    {
        // Only moras with a pitch field are counted, so both this count and AdjustEndingTone leave
        // out moras with no pitch field.
        return phrase["moras"] is JsonArray moras
            ? moras.OfType<JsonObject>().Count(mora => mora["pitch"] is not null)
            : 0;
    }

    private static void AdjustEndingTone(JsonObject? phrase, string? mode)
    {
        if (phrase is null || mode == "natural")
        {
            return;
        }

        if (phrase["moras"] is not JsonArray moras)
        {
            return;
        }

        // Only the last three moras with a pitch field are changed.
        var pitchedMoras = moras
            .OfType<JsonObject>()
            .Where(mora => mora["pitch"] is not null)
            .TakeLast(3)
            .ToList();
        if (pitchedMoras.Count == 0)
        {
            return;
        }

        // "flat" holds the last moras at the first voiced pitch among them.
        var levelPitch = pitchedMoras.Select(mora => GetJsonDouble(mora, "pitch")).FirstOrDefault(pitch => pitch > 0);
        for (var index = 0; index < pitchedMoras.Count; index++)
        {
            // The change grows toward the end. With three moras the ratios are 1/3, 2/3 and 1, so
            // "rise" turns 5.5 into 5.5167, 5.5333 and 5.55.
            var ratio = (index + 1) / (double)pitchedMoras.Count;
            var pitch = GetJsonDouble(pitchedMoras[index], "pitch");
            // Moras with a pitch of 0 or below are left as they are.
            if (pitch <= 0)
            {
                continue;
            }

            var adjusted = mode switch
            {
                "rise" => pitch + 0.05 * ratio,
                "fall" => Math.Max(0.01, pitch - 0.06 * ratio),
                "flat" => levelPitch,
                _ => pitch
            };

            // Pitches are rounded to four decimals, and "fall" never goes below 0.01.
            pitchedMoras[index]["pitch"] = Math.Round(adjusted, 4);
        }
    }

    private static void ScaleJsonNumber(JsonObject node, string propertyName, double multiplier, double min, double max)
    {
        // A missing property stays missing. A value that can't be read as a number counts as 0 and
        // is then clamped up to min.
        if (node[propertyName] is null)
        {
            return;
        }

        var value = GetJsonDouble(node, propertyName);
        node[propertyName] = Math.Round(Math.Clamp(value * multiplier, min, max), 4);
    }

    private static double GetJsonDouble(JsonObject node, string propertyName)
    {
        try
        {
            // A null node gives 0, and a value that GetValue<double> can't return throws
            // InvalidOperationException, which also gives 0.
            return node[propertyName]?.GetValue<double>() ?? 0;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    private List<ProsodySegment> ParseProsodySegments(string text)
    {
        var segments = new List<ProsodySegment>();

        // A line break is a silent pause, like a full- or half-width "|" or "[300]".
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');

        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            foreach (var segment in ParseProsodyLine(lines[lineIndex]))
            {
                segments.Add(segment);
            }

            // The line-break pause raises the last segment's pause but is not added to it, so
            // several blank lines in a row still give one pause. Breaks before the first segment
            // and after the last line add nothing.
            if (lineIndex < lines.Length - 1 && segments.Count > 0)
            {
                var previous = segments[^1];
                segments[^1] = previous with { PauseAfterMs = Math.Max(previous.PauseAfterMs, GetLineBreakPauseMilliseconds()) };
            }
        }

        // If no segment was produced, the trimmed raw text is returned as one segment with no
        // pause. Text made only of markers, such as "[300]", therefore comes back as that literal
        // text.
        return segments.Count == 0
            ? [new ProsodySegment(text.Trim(), [], 0)]
            : segments;
    }

    private string GetPlainAnnouncementText()
    {
        // The result is the spoken text with arrows and pause markers removed, one segment per
        // line, with blank segments left out.
        var text = AnnouncementTextBox.Text.Trim();
        return string.Join(
            Environment.NewLine,
            ParseProsodySegments(text)
                .Select(segment => segment.Text)
                .Where(segmentText => !string.IsNullOrWhiteSpace(segmentText)));
    }

    /// <summary>
    /// Reads "[digits]" starting at the "[" at index. Anything else returns false, so the "[" stays
    /// text. The pause is kept within the custom pause box's 0 to 5000 ms.
    /// </summary>
    private static bool TryReadPauseMarker(string line, int index, out int ms, out int closingIndex)
    {
        ms = 0;
        closingIndex = line.IndexOf(']', index + 1);
        // NumberStyles.None allows digits only, so "[]", "[ 300]", "[-5]" and a number too large
        // for an int all fail.
        if (closingIndex < 0 ||
            !int.TryParse(line.AsSpan(index + 1, closingIndex - index - 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return false;
        ms = Math.Clamp(value, 0, 5000);
        return true;
    }

    private static List<ProsodySegment> ParseProsodyLine(string line)
    {
        var segments = new List<ProsodySegment>();
        var builder = new StringBuilder();
        var endingToneMarkers = new List<EndingToneMarker>();

        // Each call closes the text gathered so far into a segment with the given pause after it,
        // and collects the arrows seen since the last segment.
        void AddSegment(int pauseAfterMs)
        {
            var text = builder.ToString();
            var trimmed = text.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                // A pause with no text joins the previous segment, so "||" makes no empty audio.
                if (segments.Count > 0)
                {
                    var previous = segments[^1];
                    segments[^1] = previous with { PauseAfterMs = Math.Max(previous.PauseAfterMs, pauseAfterMs) };
                }
                // Arrows seen before a pause with no text are dropped with it.
                endingToneMarkers.Clear();
                return;
            }

            // Marker offsets were counted in the untrimmed builder, so they are shifted by the
            // leading whitespace and held within the trimmed text. For example, in "  ab↑" the
            // offset 4 becomes 2.
            var leadingWhitespace = text.Length - text.TrimStart().Length;
            var trimmedMarkers = endingToneMarkers
                .Select(marker => marker with { TextOffset = Math.Clamp(marker.TextOffset - leadingWhitespace, 0, trimmed.Length) })
                .ToList();

            segments.Add(new ProsodySegment(trimmed, trimmedMarkers, pauseAfterMs));
            builder.Clear();
            endingToneMarkers.Clear();
        }

        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];

            // Arrows are never added to the text. Each one records the current builder length and
            // the tone it asks for.
            if (character is '↑' or '→' or '↓')
            {
                var mode = character switch
                {
                    '↑' => "rise",
                    '↓' => "fall",
                    '→' => "flat",
                    _ => "natural"
                };
                endingToneMarkers.Add(new EndingToneMarker(builder.Length, mode));
                continue;
            }

            // A half-width or full-width bar ends the segment with a fixed 300 ms pause.
            if (character is '|' or '｜')
            {
                AddSegment(300);
                continue;
            }

            // A "[" that doesn't start a valid pause marker falls through and stays in the text.
            if (character == '[' && TryReadPauseMarker(line, index, out var ms, out var closingIndex))
            {
                AddSegment(ms);
                // The loop goes on from the closing bracket, so the digits are not read as text.
                index = closingIndex;
                continue;
            }

            builder.Append(character);
        }

        // The last segment of a line gets no pause here. Any pause for the line break is added by
        // ParseProsodySegments.
        AddSegment(0);
        return segments;
    }
}
