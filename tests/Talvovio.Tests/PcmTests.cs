using Talvovio.Services;

namespace Talvovio.Tests;

public sealed class PcmTests
{
    [Fact]
    public void WavRoundTripKeepsSamplesAndRate()
    {
        var pcm = new Pcm([0, 1200, -32768, 32767, -5], 24000);
        var back = Pcm.FromWav(pcm.ToWav());
        Assert.Equal(pcm.Samples, back.Samples);
        Assert.Equal(24000, back.Rate);
    }

    [Fact]
    public void StereoWavIsMixedDownToOneChannel()
    {
        // 16-bit stereo with an extra chunk before the data
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(8000); w.Write(32000); w.Write((short)4); w.Write((short)16);
            w.Write("LIST"u8); w.Write(3); w.Write(new byte[4]);
            w.Write("data"u8); w.Write(8); w.Write((short)100); w.Write((short)300); w.Write((short)-50); w.Write((short)-150);
        }
        var pcm = Pcm.FromWav(ms.ToArray());
        Assert.Equal(8000, pcm.Rate);
        Assert.Equal(new short[] { 200, -100 }, pcm.Samples);
    }

    [Fact]
    public void TrimCutsSilenceButKeepsTwentyMillisecondsOfAir()
    {
        var samples = new short[1000];
        for (int i = 400; i < 600; i++) samples[i] = 5000;
        var trimmed = new Pcm(samples, 1000).Trim();
        Assert.Equal(200 + 2 * 20, trimmed.Samples.Length);
    }
}
