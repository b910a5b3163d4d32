namespace Welranex.Mobile.Services;

/// <summary>
/// Platform system-tray ("right next to the clock") support. On Windows it
/// drives a real notification-area icon: clicking opens the phone, and
/// minimize hides the app to the tray.
/// </summary>
public interface ISystemTray
{
    /// <summary>True on platforms with a real tray (Windows).</summary>
    bool IsSupported { get; }

    /// <summary>Create the tray icon and hook the window close/minimize events.</summary>
    void Initialize();

    /// <summary>
    /// Shows the tray icon. When IsSupported is false there is no real tray for this call to act
    /// on.
    /// </summary>
    void Show();
    /// <summary>
    /// Removes the tray icon. The main window has to stay reachable some other way, or the app
    /// can't be reopened.
    /// </summary>
    void Hide();

    /// <summary>Hide the main window to the tray (minimize instead of close).</summary>
    void MinimizeToTray();

    /// <summary>Bring the main window back (tray click/Open).</summary>
    void RestoreMainWindow();

    /// <summary>Fired by the menu's Exit item — quit the app.</summary>
    event Action? ExitRequested;
}
