using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Welranex.Mobile.WinUI;

/// <summary>
/// Plain Win32 windows over user32, for the services that need a window procedure of their
/// own (global hotkeys, the tray icon), and the few calls made on the app's own window.
/// </summary>
internal static class Win32Window
{
    /// <summary>The window procedure; the caller keeps the delegate alive as long as the window.</summary>
    public delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>HWND_MESSAGE: as parent, makes a message-only window — never shown, never focused.</summary>
    public const nint MessageOnly = -3;

    private const int SwShow = 5;
    private const int SwRestore = 9;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public int cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WndClassEx wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// Registers a window class named <paramref name="className"/> and creates one window of it
    /// under <paramref name="parent"/>. Throws when either step fails, so the caller is left
    /// without the window.
    /// </summary>
    public static nint Create(string className, nint parent, WndProcDelegate wndProc)
    {
        WndClassEx wc = new()
        {
            cbSize = Marshal.SizeOf<WndClassEx>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
            hInstance = GetModuleHandle(null),
            lpszClassName = className,
        };
        if (RegisterClassEx(ref wc) == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        nint hwnd = CreateWindowEx(0, className, className, 0, 0, 0, 0, 0, parent, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
        if (hwnd == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return hwnd;
    }

    /// <summary>Everything a window procedure does not handle itself goes here.</summary>
    public static nint DefaultProc(nint hwnd, uint msg, nint wParam, nint lParam) =>
        DefWindowProc(hwnd, msg, wParam, lParam);

    /// <summary>
    /// The app's main native window: the platform view of the first MAUI window, or null before
    /// it has one.
    /// </summary>
    public static Microsoft.UI.Xaml.Window? MainWindow() =>
        Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

    public static nint HandleOf(Microsoft.UI.Xaml.Window window) =>
        WinRT.Interop.WindowNative.GetWindowHandle(window);

    /// <summary>Shows the window (restoring it when minimized) and gives it the foreground.</summary>
    public static void BringToFront(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        ShowWindow(hwnd, IsIconic(hwnd) ? SwRestore : SwShow);
        SetForegroundWindow(hwnd);
    }
}
