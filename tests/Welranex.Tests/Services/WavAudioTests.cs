using System.Buffers.Binary;
using System.Text;
using Welranex.Mobile.Services;

namespace Welranex.Tests.Services;

public class WavAudioTests
{
    private static byte[] Chunk(string id, byte[] body, int? declared = null)
    {
        var c = new byte[8 + body.Length + (body.Length & 1)];
        Encoding.ASCII.GetBytes(id).CopyTo(c, 0);
        BinaryPrimitives.WriteInt32LittleEndian(c.AsSpan(4), declared ?? body.Length);
        body.CopyTo(c, 8);
        return c;
    }

    private static byte[] Fmt(int format, int channels, int rate, int bits, int size = 16)
    {
        var b = new byte[Math.Max(size, 16)];
        BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)format);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), (uint)rate);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(14), (ushort)bits);
        return Chunk("fmt ", b[..size]);
    }

    private static byte[] Riff(params byte[][] chunks) =>
        [.. Encoding.ASCII.GetBytes("RIFF"), 0, 0, 0, 0, .. Encoding.ASCII.GetBytes("WAVE"), .. chunks.SelectMany(c => c)];

    private static byte[] Pcm(byte[] file)
    {
        Assert.True(WavAudio.TryGetPcm16Mono8k(file, out var pcm, out var error), error);
        return pcm;
    }

    [Fact]
    public void Pcm16At8kKeepsOnlyWholeSamples() =>
        Assert.Equal([1, 2, 3, 4], Pcm(Riff(Fmt(1, 1, 8000, 16), Chunk("data", [1, 2, 3, 4, 5]))));

    [Fact]
    public void Pcm16At16kKeepsEveryOtherSample() =>
        Assert.Equal([1, 2, 5, 6], Pcm(Riff(Fmt(1, 1, 16000, 16), Chunk("data", [1, 2, 3, 4, 5, 6, 7, 8, 9, 10]))));

    [Fact]
    public void ULawAt8kIsDecoded() =>
        Assert.Equal([0, 0, 0x84, 0x82], Pcm(Riff(Fmt(7, 1, 8000, 8), Chunk("data", [0xFF, 0x00]))));

    [Fact]
    public void OddSizedChunkIsFollowedByPadByte() =>
        Assert.Equal([1, 2], Pcm(Riff(Chunk("LIST", [9, 9, 9]), Fmt(1, 1, 8000, 16), Chunk("data", [1, 2]))));

    [Fact]
    public void LastDataChunkWinsAndOversizedChunkIsClamped() =>
        Assert.Equal([3, 4], Pcm(Riff(Fmt(1, 1, 8000, 16), Chunk("data", [1, 2]), Chunk("data", [3, 4], declared: 1000))));

    [Theory]
    [InlineData("notriff", "Not a wav recording.")]
    [InlineData("nodata", "Malformed wav recording.")]
    [InlineData("shortfmt", "Malformed wav recording.")]
    [InlineData("stereo", "Unsupported recording (2 channels).")]
    [InlineData("alaw", "Unsupported recording format (a-law, 8000 Hz, 8-bit).")]
    public void RejectsUnusableFiles(string kind, string expected)
    {
        byte[] data = Chunk("data", [1, 2, 3, 4]);
        var file = kind switch
        {
            "notriff" => Encoding.ASCII.GetBytes("RIFX\0\0\0\0WAVE"),
            "nodata" => Riff(Fmt(1, 1, 8000, 16)),
            "shortfmt" => Riff(Fmt(1, 1, 8000, 16, size: 14), data),
            "stereo" => Riff(Fmt(1, 2, 8000, 16), data),
            _ => Riff(Fmt(6, 1, 8000, 8), data),
        };
        Assert.False(WavAudio.TryGetPcm16Mono8k(file, out _, out var error));
        Assert.Equal(expected, error);
    }
}
