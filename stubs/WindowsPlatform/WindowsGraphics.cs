// Stand-in for WinRT's Windows.Graphics (window sizes in pixels).
namespace Windows.Graphics;

public struct SizeInt32
{
    public int Width;
    public int Height;
}
