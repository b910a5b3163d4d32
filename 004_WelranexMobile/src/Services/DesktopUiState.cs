/*
 * Keeps the desktop app's settings in Preferences, one key per property under the prefix
 * welranex.desktop. plus the property name, which each getter and setter gets through
 * CallerMemberName. Enums are stored as their names, and device choices as strings where empty
 * means none. Setters write and raise PropertyChanged only when the stored value differs, while
 * hotkey bindings use their own keys and raise HotkeysChanged instead.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welranex.Mobile.Services;

/// <summary>
/// The desktop app's own settings, persisted in Preferences like <see cref="PhonePrefs"/>; a
/// change raises PropertyChanged under the property's name.
/// </summary>
public sealed class DesktopUiState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when any hotkey binding is set or cleared.</summary>
    public event Action? HotkeysChanged;

    public bool ShowBlfPanel { get => Get(true); set => Set(value); }
    public BlfDisplayMode BlfDisplayMode { get => GetEnum(BlfDisplayMode.Label); set => Set(value.ToString()); }
    public BlfTransferMethod BlfTransferMethod { get => GetEnum(BlfTransferMethod.Blind); set => Set(value.ToString()); }
    public DialDevice DialDevice { get => GetEnum(DialDevice.App); set => Set(value.ToString()); }

    /// <summary>One of available, away, dnd, lunch, trip.</summary>
    public string OwnPresenceKey { get => Get("available"); set => Set(value); }
    public string StatusNote { get => Get(""); set => Set(value); }

    /// <summary>Null means the system default device.</summary>
    public string? RingerDeviceName { get => GetDevice(); set => SetDevice(value); }
    public string? SpeakerDeviceName { get => GetDevice(); set => SetDevice(value); }
    public string? MicrophoneDeviceName { get => GetDevice(); set => SetDevice(value); }

    /// <summary>0 to 100.</summary>
    public double RingerVolume { get => Get(80.0); set => Set(value); }
    public bool EchoCancellationEnabled { get => Get(true); set => Set(value); }
    public bool HidControlsEnabled { get => Get(true); set => Set(value); }
    public bool HotkeysEnabled { get => Get(true); set => Set(value); }
    public bool StartMinimizedToTray { get => Get(false); set => Set(value); }
    public bool BringToFrontOnRing { get => Get(true); set => Set(value); }
    public bool CrmEnabled { get => Get(false); set => Set(value); }
    public CrmTrigger CrmTrigger { get => GetEnum(CrmTrigger.Ringing); set => Set(value.ToString()); }
    public string CrmUrlTemplate { get => Get(""); set => Set(value); }

    /// <summary>
    /// Reads the key welranex.desktop.Hotkey.{action}, passing null to the parser when nothing is
    /// stored.
    /// </summary>
    public HotkeyGesture? GetHotkey(HotkeyAction action)
        => HotkeyGesture.Parse(Preferences.Default.Get<string?>(Key("Hotkey." + action), null));

    /// <summary>A null gesture clears the binding.</summary>
    public void SetHotkey(HotkeyAction action, HotkeyGesture? gesture)
    {
        if (gesture is null) Preferences.Default.Remove(Key("Hotkey." + action));
        else Preferences.Default.Set(Key("Hotkey." + action), gesture.Serialize());
        // Raised on every call, even when the stored gesture did not change; hotkey changes raise
        // no PropertyChanged.
        HotkeysChanged?.Invoke();
    }

    private static string Key(string name) => "welranex.desktop." + name;

    private static T Get<T>(T fallback, [CallerMemberName] string name = "") => Preferences.Default.Get(Key(name), fallback);

    /// <summary>
    /// A stored name that does not parse as a member of T reads back as the fallback instead of
    /// throwing.
    /// </summary>
    private static T GetEnum<T>(T fallback, [CallerMemberName] string name = "") where T : struct, Enum
        => Enum.TryParse<T>(Preferences.Default.Get(Key(name), fallback.ToString()), out var value) ? value : fallback;

    /// <summary>
    /// An empty string stands for the system default, so SetDevice stores null as "" and this turns
    /// "" back into null.
    /// </summary>
    private static string? GetDevice([CallerMemberName] string name = "")
        => Preferences.Default.Get(Key(name), "") is { Length: > 0 } device ? device : null;

    private void SetDevice(string? value, [CallerMemberName] string name = "") => Set(value ?? "", name);

    private void Set<T>(T value, [CallerMemberName] string name = "")
    {
        // The ContainsKey check makes the first set persist even when it equals the default: with
        // ShowBlfPanel unset, Get(true) returns true, so setting true would otherwise write
        // nothing and raise no event.
        if (Preferences.Default.ContainsKey(Key(name)) && EqualityComparer<T>.Default.Equals(Get(value, name), value)) return;
        Preferences.Default.Set(Key(name), value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
