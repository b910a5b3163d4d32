using System.Runtime.InteropServices;
using Microsoft.Maui.Devices;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.WinUI;

/// <summary>
/// Registers the configured gestures as Win32 global hotkeys on a message-only
/// window, and dispatches WM_HOTKEY to the HotkeyDispatcher.
///
/// A message-only window needs no visibility, so it never steals focus from
/// whatever the operator is actually doing when the hotkey fires.
///
/// ReRegister() tears down and re-registers every configured gesture whenever the
/// hotkeys change, and again from SetRecording() every time capture starts or
/// stops, so no global binding is held while a gesture is being recorded.
/// </summary>
internal sealed class GlobalHotkeyService : IGlobalHotkeys
{
    private readonly DesktopUiState _ui;
    private readonly HotkeyDispatcher _dispatcher;
    /// <summary>
    /// Kept in a field so the delegate handed to native code isn't collected while the window
    /// lives.
    /// </summary>
    private Win32Window.WndProcDelegate? _wndProc;
    private nint _hwnd;
    private bool _recording;
    private bool _initialized;
    /// <summary>
    /// Fires when a gesture began or stopped working — what the shortcuts pane reads
    /// as "IN USE BY ANOTHER APP".
    /// </summary>
    public event Action? RegistrationsChanged;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /*
     * MOD_NOREPEAT: one WM_HOTKEY on the initial press, not on every
     * auto-repeat while the operator holds the chord.
     */
    private const uint ModNoRepeat = 0x4000;

    private const uint WmHotkey = 0x0312;

    /* Actions whose gesture is currently registered. */
    private readonly HashSet<HotkeyAction> _registered = new();

    /// <summary>Actions whose gesture another app already holds.</summary>
    private readonly HashSet<HotkeyAction> _conflicts = new();

    public GlobalHotkeyService(DesktopUiState ui, HotkeyDispatcher dispatcher)
    {
        _ui = ui;
        _dispatcher = dispatcher;
    }

    public bool IsSupported => DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;

    public void Initialize()
    {
        // A second call, or one off the desktop, does nothing, so the window and HotkeysChanged
        // handler are only set up once.
        if (_initialized || !IsSupported)
        {
            return;
        }
        _initialized = true;

        /* The message window is created and registered on the main thread. */
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                CreateMessageWindow();
                ReRegister();
            }
            catch (Exception)
            {
                /* Without the message window there are no global hotkeys. */
            }
        });

        // Changes can come from any thread; re-registration always runs on the main thread that
        // owns the window.
        _ui.HotkeysChanged += () => MainThread.BeginInvokeOnMainThread(ReRegister);
    }

    public bool IsInUseByOtherApp(HotkeyAction action) => _conflicts.Contains(action);

    public void SetRecording(bool recording)
    {
        _recording = recording;
        MainThread.BeginInvokeOnMainThread(ReRegister);
    }

    private void ReRegister()
    {
        // Before the message window exists there is nothing to register against; the first
        // ReRegister after creation catches up.
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        // Everything is torn down first, so a changed or removed gesture never stays bound under
        // its old chord.
        foreach (HotkeyAction action in _registered)
        {
            UnregisterHotKey(_hwnd, HotkeyId(action));
        }
        _registered.Clear();
        _conflicts.Clear();

        // With hotkeys off or recording in progress nothing is registered, yet listeners are still
        // told the state changed.
        if (_ui.HotkeysEnabled && !_recording)
        {
            foreach (HotkeyAction action in Enum.GetValues<HotkeyAction>())
            {
                HotkeyGesture? gesture = _ui.GetHotkey(action);
                if (gesture is null)
                {
                    continue;
                }
                // A false return is recorded as a conflict, taken to mean another app holds the
                // chord.
                if (RegisterHotKey(_hwnd, HotkeyId(action), (uint)gesture.Modifiers | ModNoRepeat, gesture.Key))
                {
                    _registered.Add(action);
                }
                else
                {
                    _conflicts.Add(action);
                }
            }
        }

        RegistrationsChanged?.Invoke();
    }

    /* id is just (int)action + 1, so a WM_HOTKEY wParam maps straight back to an
       action without a dictionary lookup. */
    private static int HotkeyId(HotkeyAction action) => (int)action + 1;

    /* The proc is the message window's whole job: WM_HOTKEY → dispatch, and
       the rest → DefWindowProc. */
    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WmHotkey)
        {
            // Undoes HotkeyId's +1; ids outside the enum's range are ignored but still counted as
            // handled.
            int id = wParam.ToInt32() - 1;
            if (id >= 0 && id < Enum.GetValues<HotkeyAction>().Length)
            {
                HotkeyAction action = (HotkeyAction)id;
                /* Actions that open UI bring the window forward first. */
                if (action == HotkeyAction.OpenDialer || action == HotkeyAction.BlindTransfer)
                {
                    // Bringing forward is queued ahead of the dispatch on the same main thread, so
                    // the window is in front before the action's UI opens.
                    BringWindowToFront();
                }
                MainThread.BeginInvokeOnMainThread(() => { _ = _dispatcher.DispatchAsync(action); });
            }
            return IntPtr.Zero;
        }
        return Win32Window.DefaultProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Brings the app window to the front so the UI a hotkey opens isn't left
    /// behind whatever else has focus.
    /// </summary>
    private static void BringWindowToFront()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Microsoft.UI.Xaml.Window? mainWindow = Win32Window.MainWindow();
            if (mainWindow is not null)
            {
                Win32Window.BringToFront(Win32Window.HandleOf(mainWindow));
            }
        });
    }

    private void CreateMessageWindow()
    {
        // Creating twice would leak a window and replace the delegate the first one still calls.
        if (_hwnd != IntPtr.Zero)
        {
            return;
        }

        _wndProc = WndProc;
        _hwnd = Win32Window.Create(
            "WelranexHotkeyWindow_" + Environment.ProcessId,
            Win32Window.MessageOnly,
            _wndProc);
    }
}
