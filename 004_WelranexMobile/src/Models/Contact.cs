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
