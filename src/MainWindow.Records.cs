/*
 * Declares the immutable records the window passes around: output format profiles, list choices,
 * voice presets, the JSON shape of a speaker listing, prosody segments with ending-tone markers
 * and pauses, and the text-plus-settings pair of an announcement file. VoiceEngineSettings gives
 * every setting an init-only default, so any property left unset when an instance is created keeps
 * that default.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TelephonyVoiceStudio;

public partial class MainWindow
{
    /// <summary>
    /// Record equality compares Badges by array reference, not by contents, so two profiles with
    /// equal badge lists in separate arrays are unequal; the two limits are optional and stay null
    /// when omitted.
    /// </summary>
    private sealed record OutputAudioProfile(
        string Value,
        string Label,
        string Description,
        string TechnicalFormat,
        string FormatSummary,
        string DefaultExtension,
        string DialogFilter,
        string SaveButtonText,
        string[] Badges,
        int? MaxFileSizeBytes = null,
        int? MaxDurationSeconds = null);

    private sealed record SelectItem(string Value, string Label);

    /// <summary>
    /// Settings is nullable, so a preset may carry no settings of its own.
    /// </summary>
    private sealed record AnnouncementVoicePreset(
        string Value,
        string Label,
        VoiceEngineSettings? Settings);

    /// <summary>
    /// One element of the VOICEVOX-compatible /speakers reply, which is read with case-sensitive
    /// default options.
    /// </summary>
    private sealed record SpeakerInfo(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("styles")] List<SpeakerStyleInfo>? Styles);

    /// <summary>
    /// Id binds to the integer "id" field, Name to "name", matched case-sensitively like
    /// SpeakerInfo.
    /// </summary>
    private sealed record SpeakerStyleInfo(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("id")] int Id);

    private sealed record ProsodySegment(
        string Text,
        IReadOnlyList<EndingToneMarker> EndingToneMarkers,
        int PauseAfterMs);

    private sealed record EndingToneMarker(
        int TextOffset,
        string Mode);

    private sealed record AnnouncementFileContent(
        string Text,
        VoiceEngineSettings Settings);

    /// <summary>
    /// Records compare by value over all these properties, so two settings objects with identical
    /// values are equal, and a with-expression copies every default not overridden.
    /// </summary>
    private sealed record VoiceEngineSettings
    {
        public int Version { get; init; } = 1;
        public string Provider { get; init; } = "voicevox";
        public string Endpoint { get; init; } = DefaultVoiceVoxBaseUrl;
        public string Speaker { get; init; } = DefaultVoiceVoxSpeaker;
        public string Engine { get; init; } = DefaultVoiceVoxEngine;
        public string Emotion { get; init; } = DefaultVoiceVoxEmotion;
        public int EmotionLevel { get; init; } = DefaultEmotionLevel;
        public double Pitch { get; init; } = DefaultPitch;
        public double Speed { get; init; } = DefaultSpeed;
        public double Volume { get; init; } = DefaultVolume;
        public double Intonation { get; init; } = DefaultIntonation;
        public string EndingTone { get; init; } = "natural";
        public double SentencePause { get; init; } = DefaultSentencePause;
        public double LineBreakPause { get; init; } = DefaultLineBreakPause;
        public string Dialect { get; init; } = "standard";
        public string AnnouncementVoicePreset { get; init; } = "custom";
        /// <summary>
        /// CustomPause is an int with default 500, unlike the double-typed SentencePause and
        /// LineBreakPause.
        /// </summary>
        public int CustomPause { get; init; } = 500;
        public string OutputProfile { get; init; } = DefaultOutputProfile;
    }
}
