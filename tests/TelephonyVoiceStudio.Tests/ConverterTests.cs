/*
 * Checks the telephone audio converters on generated tones: the μ-law WAV header fields and
 * length, and joining WAVs with silence between parts. It also checks the ADTS header bits of
 * ffmpeg's AAC output and the refusals for non-PCM input, mismatched sample rates and over-long
 * sources.
 */
using System.Buffers.Binary;
using System.Text;
using TelephonyVoiceStudio.Converters;
using Xunit;

namespace TelephonyVoiceStudio.Tests;

public class ConverterTests
{
    [Fact]
    public void ConvertPcmWav_MakesEightKilohertzMonoMuLaw()
    {
        var muLaw = TelephonyWavWriter.ConvertPcmWav(TestAudio.Tone(24000, 1.5));

        Assert.Equal("RIFF", Encoding.ASCII.GetString(muLaw, 0, 4));
        // Format tag 7 is μ-law. It is followed by 1 channel, 8000 Hz and 8 bits per sample.
        Assert.Equal(7, BinaryPrimitives.ReadUInt16LittleEndian(muLaw.AsSpan(20)));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(muLaw.AsSpan(22)));
        Assert.Equal(8000u, BinaryPrimitives.ReadUInt32LittleEndian(muLaw.AsSpan(24)));
        Assert.Equal(8, BinaryPrimitives.ReadUInt16LittleEndian(muLaw.AsSpan(34)));
        // 1.5 s at 8000 one-byte samples a second is 12000 bytes.
        Assert.Equal(12000, TestAudio.DataChunk(muLaw).Length);
    }

    [Fact]
    public void ConcatPcmWavsWithSilence_InsertsThePauseBetweenParts()
    {
        var joined = TelephonyWavWriter.ConcatPcmWavsWithSilence(
            [TestAudio.Tone(8000, 0.5), TestAudio.Tone(8000, 0.25)], [300, 0]);

        var (offset, length) = TestAudio.DataChunk(joined);
        // The sample counts are 0.5 s at 8000 Hz (4000), a 300 ms pause (2400) and 0.25 s (2000),
        // doubled for 16-bit bytes. The final 0 adds no trailing silence.
        Assert.Equal((4000 + 2400 + 2000) * 2, length);
        Assert.All(Enumerable.Range(4000, 2400), sample => Assert.Equal(0, BinaryPrimitives.ReadInt16LittleEndian(joined.AsSpan(offset + sample * 2))));
        // The second tone starts at sample 6400, and a Tone's first sample equals its level, so it
        // is nonzero.
        Assert.NotEqual(0, BinaryPrimitives.ReadInt16LittleEndian(joined.AsSpan(offset + 6400 * 2)));
    }

    [Fact]
    public void ConvertPcmWavToNakayoAac_MakesAdtsAacLcEightKilohertzMono()
    {
        TestAudio.UseFfmpeg();

        var aac = FfmpegAudioConverter.ConvertPcmWavToNakayoAac(TestAudio.Tone(24000, 3));

        // ADTS starts with the 12-bit sync word 0xFFF. The next checks read profile 1 (AAC LC),
        // sampling index 11 (8000 Hz) and channel configuration 1 (mono).
        Assert.Equal(0xff, aac[0]);
        Assert.Equal(0xf0, aac[1] & 0xf0);
        Assert.Equal(1, (aac[2] >> 6) & 0x03);
        Assert.Equal(11, (aac[2] >> 2) & 0x0f);
        Assert.Equal(1, ((aac[2] & 0x01) << 2) | ((aac[3] >> 6) & 0x03));
    }

    [Fact]
    public void Conversions_RefuseInputTheyCannotSave()
    {
        var muLaw = TelephonyWavWriter.ConvertPcmWav(TestAudio.Tone(8000, 0.1));
        // The converter's own μ-law output is fed back in as non-PCM input.
        Assert.Contains("PCMではありません", Assert.Throws<InvalidOperationException>(() => TelephonyWavWriter.ConvertPcmWav(muLaw)).Message);

        // Parts at 8000 Hz and 16000 Hz cannot be joined.
        Assert.Throws<InvalidOperationException>(() => TelephonyWavWriter.ConcatPcmWavsWithSilence(
            [TestAudio.Tone(8000, 0.1), TestAudio.Tone(16000, 0.1)], [300, 0]));

        // 50 Hz 16-bit mono is 100 bytes a second, so this source lasts 601 seconds.
        var longSource = TestAudio.PcmWav(50, new short[30050]);
        Assert.Contains("10分以下", Assert.Throws<InvalidOperationException>(() => FfmpegAudioConverter.ConvertPcmWavToNakayoAac(longSource)).Message);
    }
}
