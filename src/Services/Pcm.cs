/*
 * Converts audio to and from mono 16-bit PCM in WAV form. FromWav walks the RIFF chunks, and
 * Decode averages any supported sample format and channel count into one 16-bit channel. Resample
 * and Trim produce new instances. Resample returns the same instance when the rate already matches
 * or there are no samples. WriteWav writes a fixed 44-byte header followed by the samples.
 */
namespace Talvovio.Services;

/// <summary>
/// Tonspur als 16-Bit-PCM, ein Kanal: WAV lesen, umrechnen, Stille am Rand
/// abschneiden und wieder als WAV schreiben.
/// </summary>
public sealed class Pcm
{
    public Pcm(short[] samples, int rate)
    {
        Samples = samples;
        Rate = rate;
    }

    public short[] Samples { get; }
    public int Rate { get; }
    public TimeSpan Duration => TimeSpan.FromSeconds(Samples.Length / (double)Rate);

    // ── WAV ein/aus ────────────────────────────────────────────────

    public static Pcm FromWav(byte[] wav)
    {
        if (wav.Length < 44 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF")
            throw new InvalidDataException("Keine WAV-Datei.");

        int channels = 1, rate = 22050, bits = 16, format = 1;
        // Offset 12 skips the RIFF id, its size field and the WAVE tag.
        int o = 12;
        while (o + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, o, 4);
            int size = BitConverter.ToInt32(wav, o + 4);
            int data = o + 8;
            if (id == "fmt ")
            {
                format = BitConverter.ToUInt16(wav, data);
                channels = Math.Max(1, (int)BitConverter.ToUInt16(wav, data + 2));
                rate = BitConverter.ToInt32(wav, data + 4);
                bits = BitConverter.ToUInt16(wav, data + 14);
                // For the extensible format the real format code is the first two bytes of the
                // subformat GUID at offset 24, so float data still decodes as format 3.
                if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(wav, data + 24);
            }
            else if (id == "data")
            {
                // A size that is zero, negative or past the end makes the decoder take everything
                // up to the end of the array.
                int n = size <= 0 || data + size > wav.Length ? wav.Length - data : size;
                return Decode(wav.AsSpan(data, n), channels, rate, bits, format);
            }
            // Chunks are padded to an even length, so an odd size skips one extra byte.
            o = data + Math.Max(0, size) + (size & 1);
            if (size < 0) break;
        }
        throw new InvalidDataException("Die WAV-Datei enthält keine Audiodaten.");
    }

    public static Pcm FromRaw16(byte[] data, int rate) => Decode(data, 1, rate, 16, 1);

    private static Pcm Decode(ReadOnlySpan<byte> d, int channels, int rate, int bits, int format)
    {
        int bytes = bits / 8;
        int frame = bytes * channels;
        int n = d.Length / Math.Max(1, frame);
        var s = new short[n];

        for (int i = 0; i < n; i++)
        {
            double sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int p = i * frame + c * bytes;
                // Each format is scaled into the 16-bit range. A 24-bit sample is built in the top
                // three bytes of an int, shifted right by 8 to keep its sign, then divided by 256.
                // An 8-bit sample is recentered at 128 and multiplied by 256.
                double v = format == 3 && bits == 32 ? BitConverter.ToSingle(d.Slice(p, 4)) * 32767
                         : bits == 32              ? BitConverter.ToInt32(d.Slice(p, 4)) / 65536.0
                         : bits == 24              ? ((d[p] << 8 | d[p + 1] << 16 | d[p + 2] << 24) >> 8) / 256.0
                         : bits == 8               ? (d[p] - 128) * 256.0
                         :                           BitConverter.ToInt16(d.Slice(p, 2));
                sum += v;
            }
            // Channels are averaged into one, so stereo values 20000 and -4000 give 8000.
            s[i] = (short)Math.Clamp(sum / channels, short.MinValue, short.MaxValue);
        }
        return new Pcm(s, rate);
    }

    /// <summary>Auf eine andere Rate umrechnen (linear zwischen zwei Werten).</summary>
    public Pcm Resample(int target)
    {
        if (target == Rate || Samples.Length == 0) return this;
        // The long product avoids overflow. For example, 44100 samples at 44100 Hz resampled to
        // 16000 give 16000 samples with a step of 2.75625.
        int n = (int)((long)Samples.Length * target / Rate);
        var s = new short[n];
        double step = Rate / (double)target;
        for (int i = 0; i < n; i++)
        {
            double src = i * step;
            int a = (int)src;
            // Clamping b lets the final output samples interpolate against the last input sample.
            int b = Math.Min(a + 1, Samples.Length - 1);
            double f = src - a;
            s[i] = (short)(Samples[a] * (1 - f) + Samples[b] * f);
        }
        return new Pcm(s, target);
    }

    /// <summary>Stille am Rand abschneiden.</summary>
    public Pcm Trim(int threshold = 300)
    {
        int a = 0, b = Samples.Length - 1;
        while (a < b && Math.Abs(Samples[a]) < threshold) a++;
        // If the forward scan stopped on a quiet sample, every sample is below the threshold.
        if (Samples.Length == 0 || Math.Abs(Samples[a]) < threshold) return new Pcm([], Rate);   // alles still
        while (b > a && Math.Abs(Samples[b]) < threshold) b--;

        // At 16000 Hz this keeps 320 extra samples on each side, limited to the array bounds.
        int pad = Rate / 50; // 20 ms Luft
        a = Math.Max(0, a - pad);
        b = Math.Min(Samples.Length - 1, b + pad);
        return b > a ? new Pcm(Samples[a..(b + 1)], Rate) : new Pcm([], Rate);
    }

    public byte[] ToWav()
    {
        using var ms = new MemoryStream();
        WriteWav(ms);
        return ms.ToArray();
    }

    public void WriteWav(Stream s)
    {
        // leaveOpen keeps the stream usable, which ToWav needs to read the MemoryStream
        // afterwards.
        using var w = new BinaryWriter(s, System.Text.Encoding.ASCII, leaveOpen: true);
        int byteCount = Samples.Length * 2;
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after its own field: 36 header bytes plus the data.
        w.Write(36 + byteCount);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        w.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);            // PCM
        w.Write((short)1);            // Mono
        w.Write(Rate);
        w.Write(Rate * 2);            // Bytes/Sek.
        w.Write((short)2);            // Bytes/Bild
        w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        w.Write(byteCount);
        var bytes = new byte[byteCount];
        Buffer.BlockCopy(Samples, 0, bytes, 0, byteCount);
        w.Write(bytes);
    }
}
