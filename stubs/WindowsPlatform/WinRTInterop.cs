// Stand-in for C#/WinRT's WinRT.Interop.WindowNative: the Win32 window handle (HWND) behind a
// WinUI window. The stand-in window has no native window, so the handle is zero.
namespace WinRT.Interop;

public static class WindowNative
{
    public static nint GetWindowHandle(object target) => nint.Zero;
}
