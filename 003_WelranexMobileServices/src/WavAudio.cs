/*
 * Validates a RIFF/WAVE byte array and converts its audio to 8 kHz mono 16-bit PCM, reporting
 * failure through a bool and an error message instead of throwing. TryGetPcm16Mono8k walks the
 * chunk list once, keeping the format fields and data span it finds, then picks a conversion by
 * format code, bit depth and rate. Mono 16-bit PCM at 8 kHz is copied, at 16 kHz is halved by
 * DecimateBy2, and u-law at 8 kHz goes to G711.Decode; anything else returns an error built with
 * FormatName.
 */
using System.Buffers.Binary;

namespace Welranex.Mobile.Services;

/// <summary>
/// Reads a wav recording into the 8 kHz mono PCM16 a call leg actually carries.
/// </summary>
public static class WavAudio
{
    public static bool TryGetPcm16Mono8k(byte[] file, out byte[] pcm16Mono8k, out string error)
    {
        // Outputs start empty so every false return leaves them defined.
        pcm16Mono8k = [];
        error = "";

        if (file.Length < 12 || !ChunkIdIs(file, 0, "RIFF") || !ChunkIdIs(file, 8, "WAVE"))
        {
            error = "Not a wav recording.";
            return false;
        }

        var hasFormat = false;
        var audioFormat = 0;
        var channels = 0;
        var bitsPerSample = 0;
        var sampleRate = 0u;
        ReadOnlySpan<byte> data = default;
        var hasData = false;

        var pos = 12;
        while (pos + 8 <= file.Length)
        {
            // A declared size past the end is clamped to what remains: with 100 bytes and a chunk
            // at 90, a declared 50 becomes 2.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(pos + 4, 4)),
                                     (uint)(file.Length - pos - 8));
            var body = file.AsSpan(pos + 8, size);

            // A fmt chunk shorter than 16 bytes is skipped; if several fmt or data chunks appear,
            // the last one wins.
            if (ChunkIdIs(file, pos, "fmt ") && size >= 16)
            {
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(body[..2]);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..4]);
                sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(body[4..8]);
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(body[14..16]);
                hasFormat = true;
            }
            else if (ChunkIdIs(file, pos, "data"))
            {
                data = body;
                hasData = true;
            }

            // Chunks are word-aligned; the pad byte isn't counted in the chunk's size.
            pos += 8 + size + (size & 1);
        }

        if (!hasFormat || !hasData)
        {
            error = "Malformed wav recording.";
            return false;
        }

        if (channels != 1)
        {
            error = $"Unsupported recording ({channels} channels).";
            return false;
        }

        switch (audioFormat)
        {
            case 1 when bitsPerSample == 16 && sampleRate == 8000:
                // An odd trailing byte is dropped so only whole samples remain: 5 data bytes give
                // 4.
                pcm16Mono8k = data[..(data.Length & ~1)].ToArray();
                return true;
            case 1 when bitsPerSample == 16 && sampleRate == 16000:
                pcm16Mono8k = DecimateBy2(data);
                return true;
            case 7 when sampleRate == 8000:
                pcm16Mono8k = G711.Decode(data);
                return true;
        }

        error = $"Unsupported recording format ({FormatName(audioFormat)}, {sampleRate} Hz, {bitsPerSample}-bit).";
        return false;
    }

    private static string FormatName(int audioFormat) => audioFormat switch
    {
        1 => "pcm",
        6 => "a-law",
        7 => "u-law",
        _ => $"format {audioFormat}"
    };

    // Drop every other 16-bit sample.
    private static byte[] DecimateBy2(ReadOnlySpan<byte> pcm16le)
    {
        // Each 4-byte pair yields its first sample; 10 bytes give 2 pairs and 4 output bytes, and
        // a partial pair is dropped.
        var samples = pcm16le.Length / 4;
        var output = new byte[samples * 2];
        for (var i = 0; i < samples; i++)
        {
            output[2 * i] = pcm16le[4 * i];
            output[2 * i + 1] = pcm16le[4 * i + 1];
        }
        return output;
    }

    private static bool ChunkIdIs(byte[] file, int pos, string id)
    {
        for (var i = 0; i < 4; i++)
        {
            if (file[pos + i] != (byte)id[i])
                return false;
        }
        return true;
    }
}
