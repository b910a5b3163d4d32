namespace Welranex.Mobile.Models;

/// <summary>
/// Where a contact comes from.
/// </summary>
public enum PhonebookScope
{
    Personal,
    Group,
    Company,
    Crm
}

/// <summary>
/// A contact's live status as shown.
/// </summary>
public enum Presence
{
    Available,
    Away,
    DND,
    Talking,
    Offline
}

/// <summary>A colleague on the system's directory, with live presence.</summary>
public record ContactItem(string Number, string FirstName, string LastName, Presence Presence)
{
    public string DisplayName => LastName.Length > 0 ? $"{FirstName} {LastName}" : FirstName;
    public string Initials => ViewModels.Format.Initials(DisplayName);
}

/// <summary>A phonebook entry from one of the scopes.</summary>
public record PhonebookItem(PhonebookScope Scope, string DisplayName, string Number, string? Company = null)
{
    public string Initials => ViewModels.Format.Initials(DisplayName);
}

/// <summary>One recent call; Route names the queue or line an inbound call came through.</summary>
public record CallHistoryItem(CallDirection Direction, string Number, string DisplayName, DateTimeOffset When,
    int DurationSeconds, bool Missed, string? Route, int RingSeconds = 0);

/// <summary>A busy-lamp key: what it points at and its live state.</summary>
public record BlfKeyItem(string Label, string Number, BlfKeyKind Kind, Presence Presence)
{
    public string Initials => ViewModels.Format.Initials(Label);
}
