namespace Welranex.Mobile.Services;

/// <summary>Re-chunks an arbitrary byte stream into exact fixed-size frames, keeping
/// the unfilled tail as a carry for the next <see cref="Add"/>. Frames are returned as
/// fresh arrays, so callers may keep them without copying again.</summary>
public sealed class FrameChunker
{
    private readonly byte[] _carry;
    private int _carryLen;

    /// <summary>
    /// frameBytes must be positive. Zero makes the capacity division in Add throw.
    /// </summary>
    public FrameChunker(int frameBytes) { _carry = new byte[frameBytes]; }

    public int FrameBytes => _carry.Length;

    /// <summary>Appends <paramref name="block"/> and returns every now-complete frame,
    /// in order. Leaves the leftover partial frame carried.</summary>
    public List<byte[]> Add(ReadOnlySpan<byte> block)
    {
        // Sizes the list to the exact number of frames this call completes. For example, 100
        // carried bytes plus a 700-byte block with 320-byte frames gives 2.
        var frames = new List<byte[]>((_carryLen + block.Length) / FrameBytes);
        while (!block.IsEmpty)
        {
            // Fills at most the rest of the current frame, so one loop pass completes no more than
            // one frame.
            int take = Math.Min(FrameBytes - _carryLen, block.Length);
            block[..take].CopyTo(_carry.AsSpan(_carryLen));
            _carryLen += take;
            block = block[take..];
            if (_carryLen == FrameBytes)
            {
                // The carry buffer is reused for the next frame, so each emitted frame must be its
                // own copy.
                frames.Add(_carry.AsSpan().ToArray());
                _carryLen = 0;
            }
        }
        return frames;
    }
}

/// <summary>ITU-T G.711 μ-law codec.
/// Encode: 14-bit signal → segment + 4 quantization bits below it; the result is
/// inverted for wire transmission. Decode is a precomputed 256-entry LUT.</summary>
public static class G711
{
    private static readonly short[] MuLawToPcm = BuildDecodeTable();

    private static short[] BuildDecodeTable()
    {
        var t = new short[256];
        for (int i = 0; i < 256; i++)
        {
            byte u = (byte)~i;                    // stored inverted
            int sign = u & 0x80;
            int exponent = (u >> 4) & 0x07;
            int mantissa = u & 0x0F;
            int magnitude = ((mantissa << 3) + 0x84) << exponent;
            magnitude -= 0x84;                    // undo EncodeSample's +132 bias
            t[i] = (short)(sign != 0 ? -magnitude : magnitude);
        }
        return t;
    }
    public static byte EncodeSample(short pcm)
    {
        // Moves bit 15 of the sample into bit 7, the μ-law sign position.
        int sign = (pcm >> 8) & 0x80;
        int s = sign != 0 ? -pcm : pcm;           // naive Abs would overflow at short.MinValue
        // Clipping at 32635 keeps the biased value within 15 bits: 32635 + 132 = 32767.
        if (s > 32635) s = 32635;
        s += 0x84;                                // bias: last quantization bit rounds at segment floor

        int exponent = 7;
        // Finds the leading set bit from bit 14 down to bit 8. With none set, the exponent stays
        // 0.
        for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        int mantissa = (s >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);  // invert for transmission
    }

    public static short DecodeSample(byte mulaw) => MuLawToPcm[mulaw];

    /// <summary>Decodes a μ-law payload to little-endian 16-bit PCM bytes (2 per sample).</summary>
    public static byte[] Decode(ReadOnlySpan<byte> mulaw)
    {
        var pcm = new byte[mulaw.Length * 2];
        for (int i = 0; i < mulaw.Length; i++)
        {
            short s = MuLawToPcm[mulaw[i]];
            // Low byte first makes the output little-endian.
            pcm[2 * i] = (byte)s;
            pcm[2 * i + 1] = (byte)(s >> 8);
        }
        return pcm;
    }
}
