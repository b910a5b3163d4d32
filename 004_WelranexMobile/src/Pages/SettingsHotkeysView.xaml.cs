using System.ComponentModel;
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// The Hotkeys group of the settings UI: the global on/off switch and one row per action.
/// A row in recording mode takes its gesture as typed text ("Ctrl+Shift+A"), since no
/// keyboard hook is available to the view.
/// </summary>
public partial class SettingsHotkeysView : ContentView
{
    /// <summary>
    /// Binding context must be a SettingsViewModel, as x:DataType compiles bindings against it.
    /// </summary>
    public SettingsHotkeysView()
    {
        InitializeComponent();
    }

    private SettingsViewModel? Vm => BindingContext as SettingsViewModel;

    /// <summary>
    /// The gesture field shows when its row starts recording; it opens empty and focused.
    /// </summary>
    private void OnGestureEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IsVisible) && sender is Entry { IsVisible: true } entry)
        {
            entry.Text = string.Empty;
            entry.Focus();
        }
    }

    /// <summary>
    /// Enter in the gesture field: empty text or Esc cancels the recording, a valid gesture
    /// completes it, anything else stays in the field to be corrected.
    /// </summary>
    private void OnGestureCompleted(object? sender, EventArgs e)
    {
        if (Vm is not { IsRecordingHotkey: true } vm || sender is not Entry entry)
            return;

        var text = entry.Text?.Trim() ?? string.Empty;
        if (text.Length == 0
            || text.Equals("Esc", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Escape", StringComparison.OrdinalIgnoreCase))
        {
            vm.CancelHotkeyRecording();
            return;
        }

        if (TryParseGesture(text, out var modifiers, out var key, out var keyName))
            vm.CompleteHotkeyRecording(modifiers, key, keyName);
    }

    /// <summary>
    /// Parses "Ctrl+Alt+Shift+Win+K" style text: any modifiers, then one key — a letter, a
    /// digit or F1-F24 — mapped to its Windows virtual-key code. For example "ctrl+shift+a"
    /// gives Control|Shift, 0x41, "A".
    /// </summary>
    internal static bool TryParseGesture(string text, out HotkeyModifiers modifiers, out uint key, out string keyName)
    {
        modifiers = HotkeyModifiers.None;
        key = 0;
        keyName = string.Empty;

        var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return false;

        for (var i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= HotkeyModifiers.Control;
                    break;
                case "alt":
                    modifiers |= HotkeyModifiers.Alt;
                    break;
                case "shift":
                    modifiers |= HotkeyModifiers.Shift;
                    break;
                case "win":
                case "windows":
                    modifiers |= HotkeyModifiers.Win;
                    break;
                default:
                    return false;
            }
        }

        var name = parts[^1].ToUpperInvariant();
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z' or >= '0' and <= '9')
        {
            // Letters and digits share their ASCII codes with the virtual-key codes.
            key = name[0];
            keyName = name;
            return true;
        }

        if (name.Length > 1 && name[0] == 'F' && int.TryParse(name[1..], out var f) && f is >= 1 and <= 24)
        {
            // VK_F1 is 0x70; F1-F24 follow in order.
            key = (uint)(0x70 + f - 1);
            keyName = name;
            return true;
        }

        return false;
    }
}
