/*
 * Reduces a tel:, sip:, sips: or callto: link, or bare text, to a dialable number with an optional
 * extension, or to null when that fails. Text is percent-decoded up to twice, and the scheme and
 * any SIP host are stripped. Parameters after ';' supply ext and phone-context, and Dialable
 * filters the number before a 32-digit limit applies.
 */
using System;
using System.Linq;
using System.Text;

namespace Welranex;

public static class PhoneLink
{
    public static PhoneLinkTarget? Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var text = raw.Trim();

        // Two passes undo double encoding, such as %252B1 → %2B1 → +1; a UriFormatException or an
        // unchanged result stops decoding with the text so far.
        for (var pass = 0; pass < 2 && text.Contains('%'); pass++)
        {
            string unescaped;
            try
            {
                unescaped = Uri.UnescapeDataString(text);
            }
            catch (UriFormatException)
            {
                break;
            }
            if (unescaped == text) break;
            text = unescaped.Trim();
        }

        string body;
        var isSipAddress = false;
        if (TryStripScheme(text, "sips:", out body) || TryStripScheme(text, "sip:", out body))
        {
            isSipAddress = true;
            var at = body.IndexOf('@');
            // Only the user part before '@' is kept; letters are not keypad-mapped for SIP, so a
            // named user makes Dialable reject the number.
            if (at >= 0) body = body[..at];
        }
        else if (TryStripScheme(text, "callto:", out body))
        {
            body = body.TrimStart('/');
        }
        else if (!TryStripScheme(text, "tel:", out body))
        {
            body = text;
        }

        var parts = body.Split(';');
        string? extension = null;
        string? phoneContext = null;
        foreach (var param in parts.Skip(1))
        {
            var eq = param.IndexOf('=');
            // Parameters without '=' or without a name before it are skipped; a repeated name
            // keeps its last value.
            if (eq <= 0) continue;
            var name = param[..eq].Trim();
            var value = param[(eq + 1)..].Trim();
            // An extension that fails Dialable becomes null without rejecting the number.
            if (name.Equals("ext", StringComparison.OrdinalIgnoreCase))
                extension = Dialable(value, allowPlus: false, mapLetters: false);
            else if (name.Equals("phone-context", StringComparison.OrdinalIgnoreCase))
                phoneContext = value;
        }

        var number = Dialable(parts[0], allowPlus: true, mapLetters: !isSipAddress);
        if (number is null) return null;

        // A local number takes a global phone-context as its prefix:
        // tel:555-1234;phone-context=+1-212 gives +12125551234.
        if (!number.StartsWith('+') && phoneContext is not null && phoneContext.StartsWith('+'))
        {
            var context = Dialable(phoneContext, allowPlus: true, mapLetters: false);
            if (context is not null && context.Length > 1) number = context + number;
        }

        // The limit counts digits only, not a leading '+'.
        if (number.TrimStart('+').Length > 32) return null;
        return new PhoneLinkTarget(number, string.IsNullOrEmpty(extension) ? null : extension);
    }

    private static bool TryStripScheme(string text, string scheme, out string rest)
    {
        if (text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            rest = text[scheme.Length..];
            return true;
        }
        rest = text;
        return false;
    }

    /// <summary>
    /// Digits pass, and letters map through Keypad when allowed. A '+' survives only as the first
    /// character and only plus sign. The characters - . ( ) space * # are dropped, and any other
    /// character rejects the whole value.
    /// </summary>
    private static string? Dialable(string value, bool allowPlus, bool mapLetters)
    {
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (char.IsAsciiDigit(c))
                sb.Append(c);
            else if (mapLetters && char.IsAsciiLetter(c))
                sb.Append(Keypad(char.ToUpperInvariant(c)));
            else if (allowPlus && c == '+' && i == 0 && value.IndexOf('+', 1) < 0)
                sb.Append('+');
            else if (!(c is '-' or '.' or '(' or ')' or ' ' or '*' or '#'))
                return null;
        }
        // Empty or plus-only results count as not dialable.
        return sb.Length == 0 || sb.ToString().TrimStart('+').Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Standard keypad grouping, expecting an upper-case ASCII letter: 1-800-FLOWERS maps to
    /// 18003569377.
    /// </summary>
    private static char Keypad(char c) => c switch
    {
        <= 'C' => '2',
        <= 'F' => '3',
        <= 'I' => '4',
        <= 'L' => '5',
        <= 'O' => '6',
        <= 'S' => '7',
        <= 'V' => '8',
        _ => '9',
    };
}

/// <summary>
/// Number holds digits with at most a leading '+'; Extension is digits or null.
/// </summary>
public sealed record PhoneLinkTarget(string Number, string? Extension);
