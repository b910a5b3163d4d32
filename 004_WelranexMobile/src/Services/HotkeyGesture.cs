namespace Welranex.Mobile.Services;

/// <summary>
/// One press of a user-chosen hotkey chord: a modifier set plus a terminal key, both in Win32
/// terms so the desktop binding needs no translation at registration time. <see cref="Key"/>
/// is a Windows virtual-key code; <see cref="KeyName"/> is the layout-aware name Windows
/// reports for it ("Q" on a US layout, "A" where Q sits elsewhere) and is what gets displayed.
/// </summary>
public sealed record HotkeyGesture(HotkeyModifiers Modifiers, uint Key, string KeyName)
{
    /// <summary>"Ctrl+Alt+Q" style rendering for the settings buttons.</summary>
    public string DisplayText
    {
        get
        {
            var parts = new List<string>(4);
            // The order is fixed as Ctrl, Alt, Shift, Win, however the flags were combined.
            if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
            parts.Add(KeyName);
            return string.Join("+", parts);
        }
    }

    /// <summary>Storage form: "{modifiers},{vkey},{keyname}" e.g. "6,81,Q".</summary>
    public string Serialize() => $"{(int)Modifiers},{Key},{KeyName}";

    /// <summary>Parses <see cref="Serialize"/>'s output; null for empty or malformed input.</summary>
    public static HotkeyGesture? Parse(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        // Splitting into at most three parts keeps any comma inside the key name, so a name of ","
        // still round-trips through Serialize.
        var parts = stored.Split(',', 3);
        // Modifier bits are not checked against the defined flags. For example, "6,81,Q" gives
        // modifiers 6, key 81 and name "Q".
        if (parts.Length != 3
            || !int.TryParse(parts[0], out var modifiers)
            || !uint.TryParse(parts[1], out var key)
            || parts[2].Length == 0)
            return null;
        return new HotkeyGesture((HotkeyModifiers)modifiers, key, parts[2]);
    }
}
