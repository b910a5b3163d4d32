using Welranex.Mobile.Services;

namespace Welranex.Tests.Services;

public class FrameChunkerTests
{
    [Fact]
    public void CarriesPartialFrameAcrossCalls()
    {
        var chunker = new FrameChunker(4);
        Assert.Empty(chunker.Add([1, 2, 3]));
        // Three bytes carry over and complete the first frame of the next call.
        Assert.Equal([[1, 2, 3, 4], [5, 6, 7, 8]], chunker.Add([4, 5, 6, 7, 8, 9, 10]));
        Assert.Equal([[9, 10, 11, 12]], chunker.Add([11, 12]));
    }

    [Fact]
    public void EmittedFramesAreIndependentCopies()
    {
        var chunker = new FrameChunker(2);
        // Frames are copies, not views on a reused buffer.
        var frames = chunker.Add([1, 2, 3, 4]);
        chunker.Add([9, 9]);
        Assert.Equal([[1, 2], [3, 4]], frames);
    }

    [Fact]
    public void ZeroFrameSizeThrowsOnAdd() =>
        Assert.Throws<DivideByZeroException>(() => new FrameChunker(0).Add([1]));
}
