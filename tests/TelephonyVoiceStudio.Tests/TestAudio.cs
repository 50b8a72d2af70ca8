/*
 * Test helpers that build 16-bit mono PCM WAV bytes, find a WAV's data chunk and put ffmpeg on
 * PATH under the name ffmpeg.exe. The ffmpeg setup runs once per test process through Lazy and
 * changes this process's PATH for every later test.
 */
using System.Buffers.Binary;
using System.Text;

namespace TelephonyVoiceStudio.Tests;

internal static class TestAudio
{
    private static readonly Lazy<string> FfmpegFolder = new(() =>
    {
        // The program looks for ffmpeg.exe, so a link by that name to the real ffmpeg goes first
        // on PATH.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The first PATH folder holding a file named plain ffmpeg wins. Throws if none does.
        var ffmpeg = path.Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "ffmpeg")).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("ffmpeg is not installed.");
        var folder = Directory.CreateTempSubdirectory("ffmpeg-exe-").FullName;
        File.CreateSymbolicLink(Path.Combine(folder, "ffmpeg.exe"), ffmpeg);
        // The new folder is prepended, so its ffmpeg.exe is found before any other.
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        return folder;
    });

    public static void UseFfmpeg() => _ = FfmpegFolder.Value;

    /// <summary>
    /// A 16-bit mono PCM WAV of two mixed tones, loud enough never to count as silence.
    /// </summary>
    public static byte[] Tone(int sampleRate, double seconds, short level = 8000)
    {
        // The sample count is rounded: 24000 Hz for 1.5 s gives 36000 samples.
        var samples = new short[(int)Math.Round(sampleRate * seconds)];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (double)sampleRate;
            // The level is a constant offset plus two sines at half and three tenths of the level.
            // With the default 8000, every sample lies between 1600 and 14400 and is never zero.
            samples[i] = (short)(level + level * 0.5 * Math.Sin(2 * Math.PI * 440 * t) + level * 0.3 * Math.Sin(2 * Math.PI * 1230 * t));
        }
        return PcmWav(sampleRate, samples);
    }

    public static byte[] PcmWav(int sampleRate, short[] samples)
    {
        // A 44-byte header holds the RIFF, fmt and data chunk headers.
        var wav = new byte[44 + samples.Length * 2];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(wav, 0);
        // The RIFF size counts everything after its first 8 bytes: 36 header bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), 36 + samples.Length * 2);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(wav, 8);
        // The fmt chunk is 16 bytes: format 1 (PCM) and 1 channel. It then gives the rate, a byte
        // rate of rate×2, a block align of 2 and 16 bits per sample.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), sampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), samples.Length * 2);
        for (var i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + i * 2), samples[i]);
        return wav;
    }

    /// <summary>
    /// The offset and length of a WAV's data chunk.
    /// </summary>
    public static (int Offset, int Length) DataChunk(byte[] wav)
    {
        // Chunks start at byte 12, after "RIFF", the size and "WAVE".
        for (var offset = 12; offset + 8 <= wav.Length;)
        {
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(offset + 4));
            if (Encoding.ASCII.GetString(wav, offset, 4) == "data") return (offset + 8, size);
            // Chunks are padded to an even length, so an odd size skips one extra byte.
            offset += 8 + size + size % 2;
        }
        // Throws when the chunks run out before a data chunk is found.
        throw new InvalidOperationException("no data chunk");
    }
}
