/*
 * Converts PCM WAV bytes into 8 kHz mono 8-bit mu-law WAV, joins several PCM WAVs with edge
 * silence trimmed and pauses inserted, and can blank a loud, isolated spike at the start of an 8
 * kHz mono 16-bit clip. Each entry point that does not return early parses through ReadPcmWav,
 * which finds the fmt and data chunks and returns a PcmWav record that points into the caller's
 * own array. Conversion averages each frame to mono on a signed 16-bit scale, resamples to 8 kHz,
 * mu-law encodes each sample and adds a header with a fact chunk. Joining requires every input to
 * match the first one's rate, channels and width.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace TelephonyVoiceStudio.Converters;

internal static class TelephonyWavWriter
{
    private const int TargetRate = 8_000;
    private const ushort TargetChannels = 1;
    private const ushort TargetBits = 8;
    private const ushort MuLawFormatTag = 7;
    /// <summary>
    /// Extra time kept on each side of the non-silent span when trimming; at 24 kHz this is 240
    /// frames.
    /// </summary>
    private const int TrimMarginMilliseconds = 10;
    /// <summary>
    /// Magnitude on the signed 16-bit scale at or below which a sample counts as silent; the spike
    /// suppressor uses the same level for its block peaks.
    /// </summary>
    private const int SilenceThreshold = 256;
    internal const double CutoffHz = 3_400.0;
    /// <summary>
    /// Kernel half-width measured in output samples; Resample scales it to input samples, so the
    /// filter covers the same span of time at any input rate.
    /// </summary>
    internal const int HalfWidthOutputSamples = 16;

    /// <summary>
    /// Accepts any rate, channel count and width that ReadPcmWav allows and produces one mu-law
    /// byte per resampled sample.
    /// </summary>
    public static byte[] ConvertPcmWav(byte[] input)
    {
        var wav = ReadPcmWav(input);
        var mono = new int[wav.SampleCount];
        for (var i = 0; i < mono.Length; i++)
            mono[i] = ReadMonoSample(wav, i);

        var resampled = Resample(mono, wav.SampleRate);
        var muLaw = new byte[resampled.Length];
        for (var i = 0; i < resampled.Length; i++)
            muLaw[i] = LinearToMuLaw(resampled[i]);
        return WriteMuLawWav(muLaw);
    }

    /// <summary>
    /// A matching rate returns a copy. Otherwise the length is source length times 8000 over the
    /// rate, rounded half up, with a minimum of 1; 100 samples at 22050 Hz give 36.28, which
    /// becomes 36. An empty source at another rate therefore yields a single zero.
    /// </summary>
    internal static int[] Resample(int[] source, int sampleRate)
    {
        if (sampleRate == TargetRate)
            return (int[])source.Clone();

        var outputLength = Math.Max(1, (int)Math.Floor(source.Length * (TargetRate / (double)sampleRate) + 0.5));
        var output = new int[outputLength];
        if (source.Length == 0) return output;

        if (sampleRate < TargetRate)
        {
            // Upsampling: linear interpolation between two adjacent input samples.
            var ratio = sampleRate / (double)TargetRate;
            for (var i = 0; i < outputLength; i++)
            {
                // Output i maps to input position i times the rate over 8000. At 4000 Hz, i = 3
                // gives 1.5, so the result is the mean of samples 1 and 2. Clamping both indexes
                // makes the tail repeat the last sample.
                var position = i * ratio;
                var left = Math.Min((int)Math.Floor(position), source.Length - 1);
                var right = Math.Min(left + 1, source.Length - 1);
                var fraction = position - left;
                output[i] = RoundHalfAwayFromZero(source[left] + (source[right] - source[left]) * fraction);
            }
            return output;
        }

        // Downsampling: windowed-sinc low-pass with a 3.4 kHz cutoff so that
        // energy near the new Nyquist frequency is attenuated.
        var half = (int)Math.Ceiling(HalfWidthOutputSamples * sampleRate / (double)TargetRate);
        // Half is the number of taps on each side. At 16 kHz it is ceil(16 × 2) = 32, so there are
        // 64 taps, and the cutoff becomes 3400 / 16000 = 0.2125 cycles per input sample.
        var cutoff = CutoffHz / sampleRate;
        // Kernels are cached by phase, so at most 8000 / gcd(rate, 8000) distinct ones are built:
        // one at 16 kHz and 160 at 22050 Hz.
        var kernels = new Dictionary<long, double[]>();
        for (var i = 0; i < outputLength; i++)
        {
            // Long arithmetic keeps i times the rate from overflowing. Center is the whole input
            // index and phase is the remainder in units of 1/8000 sample; at 22050 Hz, i = 1 gives
            // center 2 and phase 6050, which is a fraction of 0.75625.
            var sourcePosition = i * (long)sampleRate;
            var center = (int)(sourcePosition / TargetRate);
            var phase = sourcePosition % TargetRate;
            if (!kernels.TryGetValue(phase, out var kernel))
            {
                kernel = LowPassKernel(phase / (double)TargetRate, half, cutoff);
                kernels[phase] = kernel;
            }
            var weighted = 0.0;
            var weightSum = 0.0;
            for (var j = 0; j < kernel.Length; j++)
            {
                // Taps cover input indexes from center − half + 1 to center + half. Taps that fall
                // outside the source are skipped, and dividing by the remaining weight sum keeps
                // edge output at unit gain instead of fading it. A zero weight sum gives 0.
                var sourceIndex = center - half + 1 + j;
                if (sourceIndex < 0 || sourceIndex >= source.Length) continue;
                weighted += source[sourceIndex] * kernel[j];
                weightSum += kernel[j];
            }
            output[i] = RoundHalfAwayFromZero(weightSum == 0 ? 0 : weighted / weightSum);
        }
        return output;
    }

    /// <summary>
    /// Builds one Blackman-windowed sinc tap set for a given fractional position. X is the distance
    /// from that position to the tap's input index, using the same offset j − half + 1 that
    /// Resample uses. The window is 1 at x = 0 and 0 at |x| = half, and taps where |x| reaches half
    /// stay zero.
    /// </summary>
    internal static double[] LowPassKernel(double fraction, int half, double cutoff)
    {
        var kernel = new double[2 * half];
        for (var j = 0; j < kernel.Length; j++)
        {
            var x = fraction - (j - half + 1);
            if (Math.Abs(x) >= half) continue;
            var argument = 2 * cutoff * x;
            var sinc = argument == 0 ? 1 : Math.Sin(Math.PI * argument) / (Math.PI * argument);
            var window = 0.42 + 0.5 * Math.Cos(Math.PI * x / half) + 0.08 * Math.Cos(2 * Math.PI * x / half);
            kernel[j] = sinc * window;
        }
        return kernel;
    }

    /// <summary>
    /// Midpoints move away from zero, so 2.5 becomes 3 and −2.5 becomes −3, instead of the default
    /// rounding to even.
    /// </summary>
    private static int RoundHalfAwayFromZero(double value) =>
        (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Builds one pause per input, giving each input the same pause except the last, which gets 0.
    /// Three inputs with 200 ms give [200, 200, 0], so nothing is added after the final clip.
    /// </summary>
    public static byte[] ConcatPcmWavsWithSilence(
        IReadOnlyList<byte[]> inputs,
        int silenceMilliseconds) =>
        ConcatPcmWavsWithSilence(
            inputs,
            [..Enumerable.Range(0, inputs.Count).Select(index => index < inputs.Count - 1 ? silenceMilliseconds : 0)]);

    public static byte[] ConcatPcmWavsWithSilence(
        IReadOnlyList<byte[]> inputs,
        IReadOnlyList<int> pausesAfterMilliseconds)
    {
        if (inputs.Count == 0)
            throw new InvalidOperationException("結合する音声データがありません。");
        // A single input with no pause is returned as the same array, unparsed and untrimmed.
        if (inputs.Count == 1 && pausesAfterMilliseconds[0] <= 0)
            return inputs[0];
        if (pausesAfterMilliseconds.Count < inputs.Count)
            throw new InvalidOperationException("音声区間と間の指定数が一致していません。");

        var wavs = inputs.Select(ReadPcmWav).ToList();
        var reference = wavs[0];
        if (wavs.Any(wav =>
            wav.SampleRate != reference.SampleRate ||
            wav.Channels != reference.Channels ||
            wav.SampleWidth != reference.SampleWidth))
            throw new InvalidOperationException("TTSエンジンから返されたWAVの形式が行ごとに異なります。");

        using var result = new MemoryStream();
        var frameSize = reference.Channels * reference.SampleWidth;
        for (var index = 0; index < wavs.Count; index++)
        {
            var wav = wavs[index];
            // Each clip is written without its silent edges, apart from the margin. Pause length
            // is rounded to whole frames, so 150 ms at 24 kHz becomes 3600 frames.
            var trimmed = TrimPcmSilence(wav);
            result.Write(wav.Bytes, trimmed.ByteOffset, trimmed.FrameCount * frameSize);
            if (pausesAfterMilliseconds[index] > 0)
            {
                var pauseMilliseconds = Math.Max(0, pausesAfterMilliseconds[index]);
                var silenceFrames = (int)Math.Round(reference.SampleRate * pauseMilliseconds / 1000.0);
                var silence = CreatePcmSilence(silenceFrames, reference.Channels, reference.SampleWidth);
                if (silence.Length > 0) result.Write(silence);
            }
        }

        // The header reuses the first input's format, with bits per sample rebuilt from the byte
        // width.
        return WritePcmWav(result.ToArray(), reference.SampleRate, (ushort)reference.Channels, (ushort)(reference.SampleWidth * 8));
    }

    /// <summary>
    /// Finds an isolated strong spike at the start of a reply,
    /// silences it and fades in the audio that follows.
    /// </summary>
    internal static byte[] SuppressIsolatedLeadingTransient(byte[] input)
    {
        var wav = ReadPcmWav(input);
        int Sample(int frame) => ReadSample(input, wav.DataOffset + frame * 2, 2);
        // Only 8 kHz mono 16-bit clips of at least 6400 samples (80 blocks of 80 samples, 10 ms
        // each) are examined, and the first sample must reach a magnitude of 1024.
        if (wav.SampleRate != TargetRate || wav.Channels != 1 || wav.SampleWidth != 2 || wav.SampleCount < 80 * 80)
            return input;
        if (Math.Abs(Sample(0)) < 1024) return input;

        // Holds the peak magnitude of each 80-sample block; a trailing partial block is ignored.
        var blockPeaks = new int[wav.SampleCount / 80];
        for (var index = 0; index < blockPeaks.Length; index++)
            for (var frame = 0; frame < 80; frame++)
                blockPeaks[index] = Math.Max(blockPeaks[index], Math.Abs(Sample(index * 80 + frame)));

        // At least one of the first four blocks must peak at 8192 or more.
        if (blockPeaks.Take(4).Max() < 8192) return input;
        // The first gap start from block 2 to 20 that is followed by 40 quiet blocks (400 ms)
        // decides the outcome. The two blocks before the gap must have at most 1.6% of the mean
        // energy of the first two blocks, and speech must follow the gap; otherwise the input is
        // returned unchanged.
        for (var gapStart = 2; gapStart <= 20; gapStart++)
        {
            if (blockPeaks.Skip(gapStart).Take(40).Any(value => value > SilenceThreshold)) continue;
            if (Energy((gapStart - 2) * 80, gapStart * 80) > Energy(0, 160) * 0.016) return input;
            if (!HasSpeechAfter(gapStart + 40)) return input;

            // Working on a copy leaves the caller's array as it was.
            var replacement = (byte[])input.Clone();
            // Samples from the start through block gapStart are zeroed. For example, gapStart 5
            // clears 480 samples, which is 960 bytes.
            var zeroUntil = (gapStart + 1) * 80;
            Array.Clear(replacement, wav.DataOffset, zeroUntil * 2);
            // Gain rises from 1/40 to 40/40 over the 40 samples after the cleared span, truncating
            // toward zero; a sample of 1000 at k = 0 becomes 25.
            for (var k = 0; k < 40; k++)
                BinaryPrimitives.WriteInt16LittleEndian(
                    replacement.AsSpan(wav.DataOffset + (zeroUntil + k) * 2, 2),
                    (short)(Sample(zeroUntil + k) * (k + 1) / 40));
            return replacement;
        }

        return input;

        // Speech means some 12-block window, starting at or after firstBlock, in which at least 8
        // blocks peak above the silence threshold.
        bool HasSpeechAfter(int firstBlock)
        {
            for (var position = firstBlock; position + 12 <= blockPeaks.Length; position++)
                if (blockPeaks.Skip(position).Take(12).Count(value => value > SilenceThreshold) >= 8)
                    return true;
            return false;
        }

        // Mean square of samples from first up to, but not including, last.
        double Energy(int first, int last)
        {
            var total = 0.0;
            for (var frame = first; frame < last; frame++)
            {
                double value = Sample(frame);
                total += value * value;
            }
            return total / (last - first);
        }
    }

    /// <summary>
    /// If every frame is silent, the whole clip is kept. Otherwise the first and last non-silent
    /// frames are widened by the margin, clamped to the clip, and returned as a byte offset and a
    /// frame count.
    /// </summary>
    private static TrimmedPcmRange TrimPcmSilence(PcmWav wav)
    {
        var first = 0;
        while (first < wav.SampleCount && IsSilentFrame(wav, first)) first++;
        if (first >= wav.SampleCount) return new TrimmedPcmRange(wav.DataOffset, wav.SampleCount);

        var last = wav.SampleCount - 1;
        while (last > first && IsSilentFrame(wav, last)) last--;

        var marginFrames = (int)Math.Round(wav.SampleRate * TrimMarginMilliseconds / 1000.0);
        first = Math.Max(0, first - marginFrames);
        last = Math.Min(wav.SampleCount - 1, last + marginFrames);
        var frameSize = wav.Channels * wav.SampleWidth;
        return new TrimmedPcmRange(wav.DataOffset + first * frameSize, last - first + 1);
    }

    /// <summary>
    /// A frame is silent only when every channel is at or below the threshold.
    /// </summary>
    private static bool IsSilentFrame(PcmWav wav, int sampleIndex)
    {
        for (var channel = 0; channel < wav.Channels; channel++)
        {
            var offset = wav.DataOffset + (sampleIndex * wav.Channels + channel) * wav.SampleWidth;
            if (Math.Abs(ReadSample(wav.Bytes, offset, wav.SampleWidth)) > SilenceThreshold)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Bytes is the whole file, DataOffset is the start of the data chunk body, and SampleCount
    /// counts frames rather than single-channel samples.
    /// </summary>
    private sealed record PcmWav(
        byte[] Bytes,
        int DataOffset,
        int SampleCount,
        int SampleRate,
        int Channels,
        int SampleWidth);

    private sealed record TrimmedPcmRange(int ByteOffset, int FrameCount);

    /// <summary>
    /// Requires a header of at least 44 bytes that starts with RIFF and WAVE. Chunks are walked
    /// from byte 12, and the walk stops at any chunk that runs past the end of the file. A later
    /// fmt or data chunk replaces an earlier one, and only format tag 1 is accepted.
    /// </summary>
    private static PcmWav ReadPcmWav(byte[] input)
    {
        if (input.Length < 44 || Ascii(input, 0, 4) != "RIFF" || Ascii(input, 8, 4) != "WAVE")
            throw new InvalidOperationException("TTSエンジンから返されたWAVを読み込めませんでした。");

        int? fmtOffset = null, dataOffset = null;
        uint dataSize = 0, fmtSize = 0;
        var offset = 12;
        while (offset + 8 <= input.Length)
        {
            var name = Ascii(input, offset, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(offset + 4, 4));
            var body = offset + 8;
            if (body + size > input.Length) break;
            if (name == "fmt ") { fmtOffset = body; fmtSize = size; }
            else if (name == "data") { dataOffset = body; dataSize = size; }
            // Chunk bodies of odd size are followed by one pad byte.
            offset = body + (int)size + (int)size % 2;
        }

        if (fmtOffset is null || dataOffset is null || fmtSize < 16)
            throw new InvalidOperationException("TTSエンジンから返されたWAVに必要なチャンクがありません。");

        var fmt = input.AsSpan(fmtOffset.Value);
        var formatTag = BinaryPrimitives.ReadUInt16LittleEndian(fmt[..2]);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..4]);
        var sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..8]);
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..16]);
        if (formatTag != 1) throw new InvalidOperationException("TTSエンジンから返されたWAVがPCMではありません。");
        if (channels < 1 || bits is not (8 or 16 or 24 or 32))
            throw new InvalidOperationException("TTSエンジンから返されたWAVの形式に対応していません。");
        var sampleWidth = bits / 8;
        var frameSize = channels * sampleWidth;
        // A partial final frame is dropped by the integer division.
        var sampleCount = (int)dataSize / frameSize;
        if (sampleCount <= 0) throw new InvalidOperationException("TTSエンジンから返されたWAVに音声データがありません。");
        return new PcmWav(input, dataOffset.Value, sampleCount, (int)sampleRate, channels, sampleWidth);
    }

    private static int ReadMonoSample(PcmWav wav, int sampleIndex)
    {
        var total = 0;
        for (var channel = 0; channel < wav.Channels; channel++)
        {
            var offset = wav.DataOffset + (sampleIndex * wav.Channels + channel) * wav.SampleWidth;
            total += ReadSample(wav.Bytes, offset, wav.SampleWidth);
        }
        return (int)Math.Round(total / (double)wav.Channels, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Brings every width to the signed 16-bit scale: 8-bit is unsigned around 128 and shifted up,
    /// so 255 becomes 32512, while 24-bit and 32-bit keep only their top 16 bits.
    /// </summary>
    private static int ReadSample(byte[] bytes, int offset, int sampleWidth) => sampleWidth switch
    {
        1 => (bytes[offset] - 128) << 8,
        2 => BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset, 2)),
        3 => ReadInt24(bytes, offset) >> 8,
        4 => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4)) >> 16,
        _ => throw new InvalidOperationException("対応していないPCM幅です。")
    };

    private static int ReadInt24(byte[] bytes, int offset)
    {
        var value = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16);
        // Bit 23 marks a negative value, so the upper byte is filled; bytes 00 00 80 give
        // −8388608.
        return (value & 0x800000) != 0 ? value | unchecked((int)0xFF000000) : value;
    }

    /// <summary>
    /// Mu-law encoding. The clamp keeps the sample below 0x8000 after the 0x84 bias is added. The
    /// exponent comes from the highest set bit from 14 down to 7, and the mantissa is the four bits
    /// below it. Then all bits are inverted: 0 gives 0xFF, 1000 gives 0xCE and −1000 gives 0x4E.
    /// </summary>
    private static byte LinearToMuLaw(int sample)
    {
        sample = Math.Clamp(sample, -32635, 32635);
        var sign = sample < 0 ? 0x80 : 0;
        if (sign != 0) sample = -sample;
        sample += 0x84;
        var exponent = 7;
        for (var mask = 0x4000; exponent > 0 && (sample & mask) == 0; exponent--, mask >>= 1) { }
        var mantissa = (sample >> (exponent + 3)) & 0x0f;
        return (byte)(~(sign | (exponent << 4) | mantissa) & 0xff);
    }

    private static byte[] WriteMuLawWav(byte[] data)
    {
        var padding = data.Length % 2;
        // RIFF size covers WAVE, an 18-byte fmt body, a 4-byte fact body and the padded data. 8001
        // bytes give 4 + 26 + 12 + 8010 = 8052.
        var riffSize = 4 + (8 + 18) + (8 + 4) + (8 + data.Length + padding);
        using var result = new MemoryStream();
        using (var writer = new BinaryWriter(result, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write((uint)riffSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write((uint)18);
            writer.Write(MuLawFormatTag);
            writer.Write(TargetChannels);
            writer.Write((uint)TargetRate);
            writer.Write((uint)TargetRate);
            // This second channel value fills the block-align field, which is 1 because each
            // mu-law sample is one byte.
            writer.Write(TargetChannels);
            writer.Write(TargetBits);
            writer.Write((ushort)0);
            writer.Write(Encoding.ASCII.GetBytes("fact"));
            writer.Write((uint)4);
            writer.Write((uint)data.Length);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write((uint)data.Length);
            writer.Write(data);
            if (padding == 1) writer.Write((byte)0);
            writer.Flush();
            return result.ToArray();
        }
    }

    private static byte[] WritePcmWav(byte[] data, int sampleRate, ushort channels, ushort bitsPerSample)
    {
        // For 24 kHz mono 16-bit, block align is 2 and the byte rate is 48000.
        var blockAlign = (ushort)(channels * bitsPerSample / 8);
        var byteRate = (uint)(sampleRate * blockAlign);
        var padding = data.Length % 2;
        var riffSize = 4 + (8 + 16) + (8 + data.Length + padding);
        using var result = new MemoryStream();
        using (var writer = new BinaryWriter(result, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write((uint)riffSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write((uint)16);
            writer.Write((ushort)1);
            writer.Write(channels);
            writer.Write((uint)sampleRate);
            writer.Write(byteRate);
            writer.Write(blockAlign);
            writer.Write(bitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write((uint)data.Length);
            writer.Write(data);
            if (padding == 1) writer.Write((byte)0);
            writer.Flush();
            return result.ToArray();
        }
    }

    private static byte[] CreatePcmSilence(int frameCount, int channels, int sampleWidth)
    {
        var frameSize = channels * sampleWidth;
        // Zero bytes are silence for the signed widths of 2 to 4 bytes.
        var silence = new byte[frameCount * frameSize];
        // 8-bit PCM is unsigned, so silence is 128.
        if (sampleWidth == 1) Array.Fill(silence, (byte)128);
        return silence;
    }

    private static string Ascii(byte[] bytes, int offset, int count) =>
        Encoding.ASCII.GetString(bytes, offset, count);
}
