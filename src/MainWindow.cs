/*
 * Lets a user turn announcement text into speech with a local or cloud speech engine, preview it,
 * and save it converted for a chosen telephone-system output profile. The constructor fills the
 * provider, engine, emotion, ending-tone and output-profile lists, sets the slider defaults, and
 * hooks focus, selection, load and close events. On load it first applies the default voice
 * settings and then starts engine preparation. Preview and save both run through
 * RunSpeechJobAsync, which allows one job at a time and owns the cancellation source that the
 * Cancel button and window close trigger. GenerateSpeechAsync caches the last audio under a key
 * built from the text and voice settings, so saving with unchanged settings converts the cached
 * audio instead of requesting new audio.
 */
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelephonyVoiceStudio.Speech;
using static TelephonyVoiceStudio.Converters.FfmpegAudioConverter;

namespace TelephonyVoiceStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Default base URLs of the local engines. Each one points at the loopback address, each with
    /// its own port.
    /// </summary>
    private const string DefaultVoiceVoxBaseUrl = "http://127.0.0.1:50021";
    private const string DefaultAivisBaseUrl = "http://127.0.0.1:10101";
    private const string DefaultCoeiroinkBaseUrl = "http://127.0.0.1:50032";
    private const string DefaultStyleBertBaseUrl = "http://127.0.0.1:5000";
    /// <summary>
    /// Default speaker ID. The fallback speaker list and two of the announcement presets
    /// (calm-female and closed-hours) also use it.
    /// </summary>
    private const string DefaultVoiceVoxSpeaker = "118";
    private const string DefaultVoiceVoxEngine = "emotional";
    private const string DefaultVoiceVoxEmotion = "happiness";
    /// <summary>
    /// Starting values for the sliders and combo boxes, applied in the constructor. The slider
    /// labels show these values as percentages, except LineBreakPause, which is shown and read as
    /// milliseconds.
    /// </summary>
    private const int DefaultEmotionLevel = 2;
    private const double DefaultPitch = 106;
    private const double DefaultSpeed = 103;
    private const double DefaultVolume = 100;
    private const double DefaultIntonation = 115;
    private const double DefaultSentencePause = 115;
    private const double DefaultLineBreakPause = 500;
    private const string DefaultOutputProfile = "ntt-zx";
    private const string AnnouncementSettingsMarker = "--- TelephonyVoiceStudio VoiceSettings JSON ---";
    private const string AnnouncementTextMarker = "--- TelephonyVoiceStudio AnnouncementText ---";
    /// <summary>
    /// The Win32 SW_MINIMIZE command, used as the nCmdShow argument of ShowWindow.
    /// </summary>
    private const int ShowWindowMinimize = 6;

    /// <summary>
    /// The style names of /speakers that the emotion list offers.
    /// </summary>
    private static readonly HashSet<string> VoiceVoxEmotions = new(StringComparer.Ordinal) { "happy", "sad", "angry", "relieved" };
    /// <summary>
    /// Candidate addresses for the voicevox provider: the default first, then the same port under
    /// localhost, then a second port.
    /// </summary>
    private static readonly string[] VoiceVoxEndpointCandidates = [DefaultVoiceVoxBaseUrl, "http://localhost:50021", "http://127.0.0.1:50121"];
    /// <summary>
    /// One static client is reused for every local request. Its five-minute timeout replaces the
    /// HttpClient default of 100 seconds, which leaves room for long synthesis.
    /// </summary>
    private static readonly HttpClient LocalClient = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// UTF-8 without a byte-order mark. It throws on invalid bytes instead of substituting
    /// replacement characters, so input that is not valid UTF-8 fails to decode rather than loading
    /// as garbled text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private bool _voiceVoxLaunchAttempted;
    private bool _voiceVoxLaunchedByThisApp;
    private bool _suppressProviderSelectionLoad;
    private bool _suppressAnnouncementPresetTracking;
    private Process? _launchedVoiceVoxProcess;
    private HashSet<int> _voiceVoxProcessIdsBeforeLaunch = new();
    private DateTime _voiceVoxLaunchStartedAt;
    private string? _announcementFilePath;
    private string? _voiceSettingsFilePath;
    private string? _voiceSettingsDisplayPath;
    private string _voiceSettingsDisplayLabel = "設定ファイル";

    /// <summary>
    /// Win32 ShowWindow. It returns whether the window was visible before the call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    private readonly IrodoriClient _irodori = new IrodoriClient();
    private readonly LocalEngineLauncher _engines = new();
    /// <summary>
    /// Created once for the window's lifetime and cancelled in the Closed handler, unlike
    /// _speechCancellation, which is replaced for every job.
    /// </summary>
    private readonly CancellationTokenSource _preparationCancellation = new();
    /// <summary>
    /// Cache pair. GenerateSpeechAsync sets both fields together, and only after a request
    /// succeeds. SaveButton_Click reuses the WAV when the key still matches.
    /// </summary>
    private string? _lastSpeechKey;
    private byte[]? _lastSpeechWav;
    /// <summary>
    /// The source of the job that is running now. The Cancel button and the Closed handler cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? _speechCancellation;
    /// <summary>
    /// _busy stops RunSpeechJobAsync from starting a second job. _closed is set on close, and the
    /// job code checks it before it touches the UI or the preview file.
    /// </summary>
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Picked at the first preview, reused and overwritten by every later preview, and deleted when
    /// the window closes.
    /// </summary>
    private string? _previewPath;
    private SoundPlayer? _previewPlayer;
    private IReadOnlyList<CloudVoice> _cloudVoices = Array.Empty<CloudVoice>();
    /// <summary>
    /// Speaker lists with fixed entries. Each value is an engine speaker ID, and the default
    /// speaker ID is among them.
    /// </summary>
    private readonly List<SelectItem> _fallbackVoiceVoxSpeakers =
    [
        new("30", "No.7 アナウンス"),
        new(DefaultVoiceVoxSpeaker, "夜語トバリ ノーマル"),
        new("16", "九州そら ノーマル"),
        new("11", "玄野武宏 ノーマル"),
        new("13", "青山龍星 ノーマル"),
    ];

    /// <summary>
    /// The values here pack two parts joined by '|', unlike the plain IDs above.
    /// </summary>
    private readonly List<SelectItem> _fallbackCoeiroinkSpeakers = [
        new("3c37646f-3881-5374-2a83-149267990abc|0", "つくよみちゃん れいせい"),
    ];
    private readonly List<SelectItem> _fallbackStyleBertSpeakers = [
        new("0|0", "model 0 / speaker 0"),
    ];

    /// <summary>
    /// Each profile gives a key, labels, format and spec summaries, the file extension, the
    /// save-dialog filter, the save label, tags, and optional byte and second limits. Every mu-law
    /// profile uses .wav, and the last profile uses .aac. Mu-law at 8 kHz, 8 bit, mono is 8000
    /// bytes per second. At that rate the 262144-byte ringtone cap holds about 32.8 s, so its 32 s
    /// limit is the tighter one. The 2516582-byte cap (2.4 × 1048576, truncated) holds about 314 s,
    /// so its 300 s limit binds first.
    /// </summary>
    private readonly List<OutputAudioProfile> _outputProfiles =
    [
        new(
            DefaultOutputProfile,
            "NTT ZX系",
            "NTT ZX系向けの電話用WAVとして保存します。",
            "RIFF/WAVE, format tag 0x0007, 8kHz mono μ-law",
            "8kHz / 8bit / mono / G.711 μ-law / 64kbps相当",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" }),
        new(
            "ntt-zx2",
            "NTT ZX2系",
            "NTT ZX2-SMのユーザ着信メロディ・ガイダンス用WAVとして保存します。",
            "RIFF/WAVE, μ-law, 8kHz, 8bit, mono, 3分程度",
            "拡張子 .wav / μ-law / 8bit / 8000Hz / mono / 3分程度",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" },
            MaxFileSizeBytes: null,
            MaxDurationSeconds: 180),
        new(
            "ntt-a1-vmgw",
            "NTT A1 VM-GW",
            "NTT A1-8VMGWの簡易音声メール・ガイダンス用WAVとして保存します。",
            "RIFF/WAVE, G.711 u-Law",
            "拡張子 .wav / G.711 u-Law / WAVファイル",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" }),
        new(
            "nec-aspire",
            "NEC ASPIRE",
            "NEC ASPIRE WX plus / Aspire 6 / UXのVRS・VM応答メッセージ用WAVとして保存します。",
            "RIFF/WAVE, ITU-T μ-Law, 8kHz mono, 64kbps, 2MB以下",
            "拡張子 .wav / 64kbps / 8bit / mono / 8kHz / ITU-T μ-Law / 2MB以下",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" },
            MaxFileSizeBytes: 2 * 1024 * 1024),
        new(
            "nec-aspire-vrs-101-200",
            "NEC ASPIRE VRS 101-200",
            "NEC ASPIREのVRSメッセージ番号101～200用WAVとして保存します。",
            "RIFF/WAVE, ITU-T μ-Law, 8kHz mono, 64kbps, 470KB以下",
            "拡張子 .wav / 64kbps / 8bit / mono / 8kHz / ITU-T μ-Law / 470KB以下",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" },
            MaxFileSizeBytes: 470 * 1024),
        new(
            "nec-aspire-ringtone",
            "NEC ASPIRE 着信音",
            "NEC ASPIRE UXのIP多機能電話機ダウンロード着信音用WAVとして保存します。",
            "RIFF/WAVE, G.711 u-Law, 8kHz, 8bit, mono, 256KB以下, 32秒以下",
            "拡張子 .wav / G.711 u-Law / 8kHz / 8bit / mono / 256KB以下 / 32秒以下",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" },
            MaxFileSizeBytes: 256 * 1024,
            MaxDurationSeconds: 32),
        new(
            "saxa-platia-optys-guidance",
            "SAXA PLATIA/OPTYS ガイダンス",
            "SAXA PLATIA/OPTYSのユーザ録音ガイダンス用WAVとして保存します。",
            "RIFF/WAVE, G.711 μ-Law, 64kbps, 2.4MB以下, 5分以下",
            "拡張子 .wav / G.711 μ-Law / 64kbps / 最大2.4Mbyte / 5分",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" },
            MaxFileSizeBytes: 2516582,
            MaxDurationSeconds: 300),
        new(
            "saxa-platia-optys-melody",
            "SAXA PLATIA/OPTYS メロディ",
            "SAXA PLATIA/OPTYSのユーザメロディ用WAVとして保存します。",
            "RIFF/WAVE, G.711 μ-Law, 64kbps, 1MB以下, 2分以下",
            "拡張子 .wav / G.711 μ-Law / 64kbps / 最大1Mbyte / 2分",
            ".wav",
            "WAVファイル (*.wav)|*.wav",
            "電話用WAV保存",
            new[] { "8kHz", "8bit", "mono", "mu-law" },
            MaxFileSizeBytes: 1024 * 1024,
            MaxDurationSeconds: 120),
        new(
            "nakayo-nyc-x",
            "NAKAYO NYC-X",
            "NAKAYO NYC-Xのシステム応答メッセージ追加用AACとして保存します。",
            "AAC-LC / ADTS, 8kHz mono, 24kbps",
            "拡張子 .aac / ADTS / MPEG-2 or 4 / LC / ABR or CBR / 8kHz / mono / 10分以内",
            ".aac",
            "AACファイル (*.aac)|*.aac",
            "電話用AAC保存",
            new[] { "8kHz", "mono", "AAC", "ADTS" }),
    ];

    /// <summary>
    /// "custom" carries no settings, which means keep the current controls. Every other preset uses
    /// the voicevox provider at the default endpoint with the natural engine and no emotion. They
    /// differ in speaker, pitch, speed, intonation, ending tone and pauses. Each one records its
    /// own key in AnnouncementVoicePreset.
    /// </summary>
    private readonly List<AnnouncementVoicePreset> _announcementVoicePresets =
    [
        new("custom", "カスタム", null),
        new("calm-female", "落ち着いた女性", new VoiceEngineSettings
        {
            Provider = "voicevox",
            Endpoint = DefaultVoiceVoxBaseUrl,
            Speaker = DefaultVoiceVoxSpeaker,
            Engine = "natural",
            Emotion = "",
            EmotionLevel = DefaultEmotionLevel,
            Pitch = 98,
            Speed = 96,
            Volume = DefaultVolume,
            Intonation = 90,
            EndingTone = "fall",
            SentencePause = 125,
            LineBreakPause = 600,
            Dialect = "standard",
            CustomPause = 500,
            OutputProfile = DefaultOutputProfile,
            AnnouncementVoicePreset = "calm-female"
        }),
        new("business-male", "事務的男性", new VoiceEngineSettings
        {
            Provider = "voicevox",
            Endpoint = DefaultVoiceVoxBaseUrl,
            Speaker = "13",
            Engine = "natural",
            Emotion = "",
            EmotionLevel = DefaultEmotionLevel,
            Pitch = 94,
            Speed = 95,
            Volume = DefaultVolume,
            Intonation = 85,
            EndingTone = "fall",
            SentencePause = 125,
            LineBreakPause = 600,
            Dialect = "standard",
            CustomPause = 500,
            OutputProfile = DefaultOutputProfile,
            AnnouncementVoicePreset = "business-male"
        }),
        new("closed-hours", "営業時間外案内", new VoiceEngineSettings
        {
            Provider = "voicevox",
            Endpoint = DefaultVoiceVoxBaseUrl,
            Speaker = DefaultVoiceVoxSpeaker,
            Engine = "natural",
            Emotion = "",
            EmotionLevel = DefaultEmotionLevel,
            Pitch = 97,
            Speed = 95,
            Volume = DefaultVolume,
            Intonation = 88,
            EndingTone = "fall",
            SentencePause = 130,
            LineBreakPause = 700,
            Dialect = "standard",
            CustomPause = 500,
            OutputProfile = DefaultOutputProfile,
            AnnouncementVoicePreset = "closed-hours"
        }),
        new("bright-reception", "明るい受付", new VoiceEngineSettings
        {
            Provider = "voicevox",
            Endpoint = DefaultVoiceVoxBaseUrl,
            Speaker = "30",
            Engine = "natural",
            Emotion = "",
            EmotionLevel = DefaultEmotionLevel,
            Pitch = 100,
            Speed = 97,
            Volume = DefaultVolume,
            Intonation = 98,
            EndingTone = "natural",
            SentencePause = 115,
            LineBreakPause = 550,
            Dialect = "standard",
            CustomPause = 500,
            OutputProfile = DefaultOutputProfile,
            AnnouncementVoicePreset = "bright-reception"
        }),
    ];

    /// <summary>
    /// The ordinal comparer makes keys match case-sensitively, character by character.
    /// </summary>
    private Dictionary<string, List<string>> _styleBertStyles = new(StringComparer.Ordinal);

    public MainWindow()
    {
        // Must run first. It creates the named controls used below and gives Width and Height the
        // values that CenterOnWorkArea reads.
        InitializeComponent();
        CenterOnWorkArea();
        OutputProfileBox.ItemsSource = _outputProfiles;
        OutputProfileBox.SelectedValue = DefaultOutputProfile;
        AnnouncementVoicePresetBox.ItemsSource = _announcementVoicePresets;
        AnnouncementVoicePresetBox.SelectedValue = "custom";
        ProviderBox.ItemsSource = new[]
        {
            new SelectItem("irodori", "Irodori（女性受付）"),
            new SelectItem("voicevox", "VOICEVOX/Nemo"),

            new SelectItem("aivis", "AivisSpeech"),
            new SelectItem("coeiroink", "COEIROINK"),
            new SelectItem("stylebert", "Style-Bert-VITS2"),
            new SelectItem("openjtalk", "Open JTalk"),
            new SelectItem("azure", "Azure（クラウド）"),
            new SelectItem("google", "Google（クラウド）"),
        };
        ProviderBox.DisplayMemberPath = nameof(SelectItem.Label);
        ProviderBox.SelectedValuePath = nameof(SelectItem.Value);
        // Irodori is the starting provider only when it is installed. Otherwise the voicevox
        // provider is used.
        ProviderBox.SelectedValue = IrodoriClient.IsInstalled ? "irodori" : "voicevox";

        EngineBox.ItemsSource = new[]
        {
            new SelectItem("natural", "natural 自然"),
            new SelectItem(DefaultVoiceVoxEngine, "emotional 感情"),
        };
        EngineBox.DisplayMemberPath = nameof(SelectItem.Label);
        EngineBox.SelectedValuePath = nameof(SelectItem.Value);
        EngineBox.SelectedValue = DefaultVoiceVoxEngine;

        // The "" value means no emotion. GetSelectedValue returns "" for it rather than its
        // fallback, because SelectedValue is an empty string, not null.
        EmotionBox.ItemsSource = new[]
        {
            new SelectItem("", "なし"),
            new SelectItem(DefaultVoiceVoxEmotion, "喜び"),
            new SelectItem("anger", "怒り"),
            new SelectItem("sadness", "悲しみ"),
        };
        EmotionBox.DisplayMemberPath = nameof(SelectItem.Label);
        EmotionBox.SelectedValuePath = nameof(SelectItem.Value);
        EmotionBox.SelectedValue = DefaultVoiceVoxEmotion;

        // Levels 1 to 4. SelectedItem finds the boxed 2 through value equality.
        EmotionLevelBox.ItemsSource = Enumerable.Range(1, 4).ToArray();
        EmotionLevelBox.SelectedItem = DefaultEmotionLevel;

        EndingToneBox.ItemsSource = new[]
        {
            new SelectItem("natural", "自然"),
            new SelectItem("rise", "語尾を少し上げる"),
            new SelectItem("fall", "語尾を少し下げる"),
            new SelectItem("flat", "語尾を平坦にする"),
        };
        EndingToneBox.DisplayMemberPath = nameof(SelectItem.Label);
        EndingToneBox.SelectedValuePath = nameof(SelectItem.Value);
        // Index 0 is "natural".
        EndingToneBox.SelectedIndex = 0;
        PitchSlider.Value = DefaultPitch;
        SpeedSlider.Value = DefaultSpeed;
        VolumeSlider.Value = DefaultVolume;
        IntonationSlider.Value = DefaultIntonation;
        SentencePauseSlider.Value = DefaultSentencePause;
        LineBreakPauseSlider.Value = DefaultLineBreakPause;

        OutputPathTextBox.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "電話アナウンス_tel.wav");
        EndpointBox.Text = DefaultVoiceVoxBaseUrl;
        // Called after every list and slider holds its default, so the dependent UI starts in step
        // with them.
        ApplyProviderUi();
        ApplyOutputProfileUi();
        UpdateSliderLabels();
        UpdateLoadedFileLabels();

        // When the key box loses focus, an empty key forgets the stored key of the current
        // provider, and a non-empty key reloads the cloud voice list with it.
        ApiKeyBox.LostFocus += async (_, _) =>
        {
            if (ApiKeyBox.Password.Length == 0)
                ForgetApiKey(GetSelectedValue(ProviderBox, "voicevox"));
            else
                await LoadCloudVoicesAsync();
        };
        // The endpoint matters for the voice list only when azure is the provider, so the list is
        // reloaded only then.
        EndpointBox.LostFocus += async (_, _) =>
        {
            if (GetSelectedValue(ProviderBox, "voicevox") == "azure")
                await LoadCloudVoicesAsync();
        };
        // A speaker change refreshes both style lists, whatever the provider.
        SpeakerBox.SelectionChanged += (_, _) =>
        {
            UpdateCloudStyleItems();
            UpdateStyleBertStyleItems();
        };
        Loaded += async (_, _) =>
        {
            // The settings are loaded first, so the provider test below sees the loaded provider
            // rather than the constructor's default. When voicevox is the provider, the readiness
            // check then runs in status-only mode.
            await LoadDefaultVoiceEngineSettingsAsync();

            StartIrodoriPreparation();
            StartLocalEnginePreparation();
            if (GetSelectedValue(ProviderBox, "voicevox") == "voicevox")
                await EnsureVoiceVoxReadyAsync(showStatusOnly: true);
        };
        Closed += (_, _) =>
        {
            // Set before anything else, so jobs still finishing stop touching the UI. The preview
            // player is stopped before its file is deleted, and the launched engine is closed
            // last.
            _closed = true;
            _preparationCancellation.Cancel();
            _speechCancellation?.Cancel();
            _irodori.Dispose();
            _engines.Dispose();
            _previewPlayer?.Stop();
            _previewPlayer?.Dispose();
            if (_previewPath is not null) TryDelete(_previewPath);
            CloseLaunchedVoiceVox();
        };
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still applying slider values, before
        // the label TextBlocks exist. Skipping those calls avoids a NullReferenceException.
        if (PitchValueText is null || SpeedValueText is null || VolumeValueText is null || IntonationValueText is null || SentencePauseValueText is null || LineBreakPauseValueText is null)
        {
            return;
        }

        UpdateSliderLabels();
        // Every slider change reaches this, including changes made from code such as applying a
        // preset or a dialect.
        MarkAnnouncementVoicePresetCustom();
    }

    private void OutputProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyOutputProfileUi();
    }

    private void DialectRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Radio buttons can also be checked while InitializeComponent runs, before the sliders
        // exist.
        if (PitchSlider is null || SpeedSlider is null || IntonationSlider is null)
        {
            return;
        }

        string dialect = GetDialectPreset();

        // Worked case: kansai sets pitch 108, speed 105 and intonation 135. The standard dialect
        // and any unknown value restore the defaults 106, 103 and 115.
        PitchSlider.Value = dialect switch
        {
            "kanto" => 104,
            "kansai" => 108,
            "other" => 110,
            _ => DefaultPitch,
        };

        SpeedSlider.Value = dialect switch
        {
            "kanto" => 102,
            "kansai" => 105,
            "other" => 104,
            _ => DefaultSpeed,
        };

        IntonationSlider.Value = dialect switch
        {
            "kanto" => 105,
            "kansai" => 135,
            "other" => 150,
            _ => DefaultIntonation,
        };

        // A slider fires ValueChanged only when its value actually changes. This call keeps the
        // labels right when the chosen dialect leaves every value as it was.
        UpdateSliderLabels();
        MarkAnnouncementVoicePresetCustom();
    }

    private async void ApplyAnnouncementVoicePresetButton_Click(object sender, RoutedEventArgs e)
    {
        var preset = GetSelectedAnnouncementVoicePreset();

        // Only "custom" has null settings, and it is also what GetSelectedAnnouncementVoicePreset
        // falls back to.
        if (preset.Settings is null)
        {
            StatusText.Text = "電話アナウンス向けプリセットを選んでください。";
            return;
        }

                // Held true while the controls change, and cleared in finally even if applying the
                // settings throws.
                _suppressAnnouncementPresetTracking = true;

        try
        {
            await ApplyVoiceEngineSettingsAsync(preset.Settings);
            SetAnnouncementVoicePreset(preset.Value);
        }
        finally
        {
            _suppressAnnouncementPresetTracking = false;
        }

        // If the preset's speaker is missing from the current speaker list, the selected value
        // differs from it, and the status adds a hint to pick a similar voice.
        string selectedSpeaker = GetSelectedValue(SpeakerBox, "");

        StatusText.Text = string.Equals(selectedSpeaker, preset.Settings.Speaker, StringComparison.Ordinal)
            ? $"電話アナウンス向けプリセットを適用しました: {preset.Label}"
            : $"電話アナウンス向けプリセットを適用しました: {preset.Label}。指定話者が一覧にない場合は近い声を選んでください。";
    }

    private AnnouncementVoicePreset GetSelectedAnnouncementVoicePreset()
    {
        // With no selection, this returns the first entry, "custom", whose Settings is null.
        return AnnouncementVoicePresetBox.SelectedItem as AnnouncementVoicePreset
            ?? _announcementVoicePresets.First();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = GetSelectedOutputProfile();
        // The dialog opens at the current output path. Its filter and default extension come from
        // the chosen profile, so saving without an extension adds it.
        var dialog = new SaveFileDialog
        {
            Title = $"{profile.Label} の保存先",
            Filter = profile.DialogFilter,
            FileName = Path.GetFileName(OutputPathTextBox.Text),
            InitialDirectory = Path.GetDirectoryName(OutputPathTextBox.Text),
            AddExtension = true,
            DefaultExt = profile.DefaultExtension,
        };
        // ShowDialog returns bool?. Only true changes the path, and false or null leave it as it
        // was.
        if (dialog.ShowDialog(this) == true)
            OutputPathTextBox.Text = dialog.FileName;
    }

    private async void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        await RunSpeechJobAsync(async token =>
        {
            var wav = await GenerateSpeechAsync(token);
            // If the window closed during generation, stopping here means no new preview file is
            // written after the Closed handler has already deleted or never seen it.
            if (_closed) return;
            // The previous player is stopped and disposed before the file it played is
            // overwritten.
            _previewPlayer?.Stop();
            _previewPlayer?.Dispose();
            _previewPath ??= Path.Combine(Path.GetTempPath(), $"telephony-voice-preview-{Guid.NewGuid():N}.wav");
            await File.WriteAllBytesAsync(_previewPath, wav, token);
            // A new player is created each time, so the overwritten file is loaded fresh.
            _previewPlayer = new SoundPlayer(_previewPath);
            _previewPlayer.Play();
            StatusText.Text = "試聴しています。";
        });
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The profile and path are read before the job starts, so changing either during the job
        // does not affect this save.
        var profile = GetSelectedOutputProfile();
        var outputPath = OutputPathTextBox.Text.Trim();
        if (outputPath.Length == 0)
        {
            StatusText.Text = "保存先を指定してください。";
            return;
        }

        await RunSpeechJobAsync(async token =>
        {
            // Audio made for the same text and voice settings is reused, whatever the output
            // profile.
            var wav = _lastSpeechKey == GetSpeechKey() && _lastSpeechWav is not null
                ? _lastSpeechWav
                : await GenerateSpeechAsync(token);
            StatusText.Text = $"{profile.Label} 向けに変換しています…";
            // Conversion runs on the thread pool to keep the UI responsive. The token only stops
            // it from starting, because the conversion itself is not given the token.
            var audio = await Task.Run(() => ConvertForOutputProfile(wav, profile), token);
            // An existing file at the path is overwritten.
            await File.WriteAllBytesAsync(outputPath, audio, token);
            StatusText.Text = $"保存しました: {outputPath}";
        });
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _speechCancellation?.Cancel();
    }

    /// <summary>
    /// Runs one preview or save at a time, with the buttons that start another disabled. Errors and
    /// cancellation end in the status line.
    /// </summary>
    private async Task RunSpeechJobAsync(Func<CancellationToken, Task> job)
    {
        // A second start while a job runs is ignored, although the Preview and Save buttons are
        // disabled then anyway.
        if (_busy) return;
        // A fresh source for each job, so cancelling an earlier job cannot affect this one.
        _speechCancellation = new CancellationTokenSource();
        _busy = true;
        PreviewButton.IsEnabled = SaveButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        try
        {
            await job(_speechCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // After the window closes, no status text is written.
            if (!_closed) StatusText.Text = "取り消しました。";
        }
        catch (Exception ex)
        {
            if (!_closed) StatusText.Text = ex.Message;
        }
        finally
        {
            // Runs after success, cancellation or error, so the buttons never stay disabled.
            _busy = false;
            PreviewButton.IsEnabled = SaveButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            PreviewButton.ToolTip = null;
        }
    }

    private async Task<byte[]> GenerateSpeechAsync(CancellationToken token)
    {
        // The key is taken before the await. If the user edits the text or settings while the
        // request runs, the cached audio stays tied to the settings that produced it.
        var key = GetSpeechKey();
        StatusText.Text = "音声を作成しています…";
        // Not every engine call takes the token, so the wait ends on cancel even when the call
        // does not.
        var wav = await RequestSpeechAsync().WaitAsync(token);
        // Not reached on cancellation or error, so the earlier cache pair stays as it was.
        _lastSpeechKey = key;
        _lastSpeechWav = wav;
        return wav;
    }

    /// <summary>
    /// The text and every voice setting, but not the output profile: saving in another profile
    /// reuses the audio.
    /// </summary>
    private string GetSpeechKey() => JsonSerializer.Serialize(new
    {
        AnnouncementTextBox.Text,
        Settings = CaptureVoiceEngineSettings() with { OutputProfile = "", AnnouncementVoicePreset = "" }
    });

    /// <summary>
    /// A null SelectedValue, meaning nothing is selected, gives the fallback.
    /// </summary>
    private static string GetSelectedValue(ComboBox comboBox, string fallback) =>
        comboBox.SelectedValue?.ToString() ?? fallback;

    /// <summary>
    /// Math.Round rounds half to even: 500.5 gives 500 and 501.5 gives 502.
    /// </summary>
    private int GetLineBreakPauseMilliseconds() => (int)Math.Round(LineBreakPauseSlider.Value);

    private void UpdateSliderLabels()
    {
        // The "0" format drops the decimals, so 105.6 shows as "106%".
        PitchValueText.Text = $"{PitchSlider.Value:0}%";
        SpeedValueText.Text = $"{SpeedSlider.Value:0}%";
        VolumeValueText.Text = $"{VolumeSlider.Value:0}%";
        IntonationValueText.Text = $"{IntonationSlider.Value:0}%";
        SentencePauseValueText.Text = $"{SentencePauseSlider.Value:0}%";
        LineBreakPauseValueText.Text = $"{GetLineBreakPauseMilliseconds()}ms";
    }

    private void UpdateLoadedFileLabels()
    {
        // Only the file name is shown, not the directory.
        AnnouncementFileNameText.Text = _announcementFilePath is null
            ? "アナウンス文ファイル: 未読み込み"
            : $"アナウンス文ファイル: {Path.GetFileName(_announcementFilePath)}";
        VoiceSettingsSourceText.Text = _voiceSettingsDisplayPath is null
            ? "音声設定: 未読み込み"
            : $"音声設定: {_voiceSettingsDisplayLabel}（{Path.GetFileName(_voiceSettingsDisplayPath)}）";
    }

    /// <summary>
    /// Sets the label and path together and then refreshes the labels, so the display never shows a
    /// half-updated pair.
    /// </summary>
    private void SetVoiceSettingsDisplaySource(string label, string path)
    {
        _voiceSettingsDisplayLabel = label;
        _voiceSettingsDisplayPath = path;
        UpdateLoadedFileLabels();
    }

    /// <summary>
    /// Shrinks the window to fit the work area and then centres it. For example, a 1920×1040 work
    /// area at (0,0) and a 1200×800 window give Left 360 and Top 120.
    /// </summary>
    private void CenterOnWorkArea()
    {
        var area = SystemParameters.WorkArea;
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }
}
