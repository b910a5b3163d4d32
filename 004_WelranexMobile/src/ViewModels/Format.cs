namespace Welranex.Mobile.ViewModels;

/// <summary>
/// Display formats — initials, relative row times, duration text, and the fixed mm:ss/hh:mm:ss call timer.
/// </summary>
public static class Format
{
    public static string Initials(string name)
    {
        // Empty entries are removed so repeated spaces do not yield empty parts, whose first
        // character would throw.
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
            _ => $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant(),
        };
    }

    public static string Relative(DateTimeOffset when)
    {
        // A future time gives a negative age, which is under a minute and shows "now".
        var age = DateTimeOffset.Now - when;
        if (age < TimeSpan.FromMinutes(1)) return "now";
        // Casting truncates, so 119 seconds shows "1m".
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes}m";
        if (age < TimeSpan.FromHours(24)) return $"{(int)age.TotalHours}h";
        if (age < TimeSpan.FromDays(7)) return when.LocalDateTime.ToString("ddd");
        return when.LocalDateTime.ToString("M/d");
    }

    public static string Duration(int seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // Under an hour shows no hour part, e.g. 75 gives "1:15"; 3725 gives "1:02:05". Spans of a
        // day or more drop the day part in both formats.
        return ts.TotalHours >= 1
            ? ts.ToString(@"h\:mm\:ss")
            : ts.ToString(@"m\:ss");
    }

    /// <summary>
    /// Unlike Duration, minutes are zero-padded so the live timer keeps a steady width, e.g. 65
    /// seconds gives "01:05".
    /// </summary>
    public static string CallTimer(TimeSpan elapsed) => elapsed.TotalHours >= 1
        ? elapsed.ToString(@"h\:mm\:ss")
        : elapsed.ToString(@"mm\:ss");

    /// <summary>
    /// Display form of a phone number: ten digits read as (513) 555-0142 and eleven starting with 1
    /// as +1 (513) 555-0142. Extensions, SIP addresses and anything else stay as given.
    /// </summary>
    public static string Number(string number)
    {
        if (number.Any(c => !char.IsDigit(c) && c is not ('+' or ' ' or '-' or '(' or ')' or '.'))) return number;
        var d = new string(number.Where(char.IsDigit).ToArray());
        return d.Length switch
        {
            10 => $"({d[..3]}) {d[3..6]}-{d[6..]}",
            11 when d[0] == '1' => $"+1 ({d[1..4]}) {d[4..7]}-{d[7..]}",
            _ => number,
        };
    }
}
