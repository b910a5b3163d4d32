namespace Welranex.Mobile.Services;

/// <summary>
/// PCM byte packing shared by the native voice engines. Samples are mono
/// 16-bit little-endian.
/// </summary>
public static class CallAudioFormat
{
    /// <summary>
    /// Each sample is the low byte then the high byte; the high byte carries the sign, and an odd
    /// trailing byte is ignored.
    /// </summary>
    public static short[] ToSamples(System.ReadOnlySpan<byte> pcm16le)
    {
        var samples = new short[pcm16le.Length / 2];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)(pcm16le[2 * i] | pcm16le[2 * i + 1] << 8);
        return samples;
    }

    public static byte[] ToBytes(System.ReadOnlySpan<short> samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // The casts keep the low 8 bits; the shift is arithmetic, so negative samples pack
            // correctly.
            pcm[2 * i] = (byte)samples[i];
            pcm[2 * i + 1] = (byte)(samples[i] >> 8);
        }
        return pcm;
    }
}
