using System.Runtime.CompilerServices;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// Colour helpers for rows and avatars. The colours are brushes in the app's
/// resource dictionary, read at runtime via AppRes.GetColor.
/// </summary>
public static class OperatorColors
{
    /// <summary>The palette brush for <paramref name="key"/>. <paramref name="key"/> is a brush key
    /// (e.g. "OpSuccess"), never a raw hex.</summary>
    public static Color Get(string key) => AppRes.GetColor(key);

    /// <summary>
    /// Talking shares the DND colour, so a busy operator reads the same as one who does not want
    /// calls; unknown states fall to the soft muted brush.
    /// </summary>
    public static Color Presence(Presence p) => p switch
    {
        Models.Presence.Available => Get("OpSuccess"),
        Models.Presence.Away => Get("OpWarning"),
        Models.Presence.DND => Get("OpError"),
        Models.Presence.Talking => Get("OpError"),
        _ => Get("OpMutedSoft"),
    };

    static readonly string[] s_avatarKeys =
        ["OpAccent", "OpPurple", "OpPink", "OpTeal", "OpSuccess", "OpWarning"];

    /// <summary>A stable accent for an avatar derived from a name/number.</summary>
    public static Color Avatar(string seed)
    {
        // The hash uses only the seed's characters, so the same name or number always lands on the
        // same brush across runs and rows.
        var hash = 0;
        foreach (var c in seed)
            hash = unchecked(hash * 31 + c);
        // The uint cast keeps a negative overflowed hash from giving a negative index; for example
        // a hash of -7 becomes 4294967289, and modulo 6 gives 3.
        return Get(s_avatarKeys[(uint)hash % s_avatarKeys.Length]);
    }
}
