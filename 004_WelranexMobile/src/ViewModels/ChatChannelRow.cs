namespace Welranex.Mobile.ViewModels;

/// <summary>
/// Summary row for one chat channel.
/// </summary>
/// <param name="Id">The channel identifier.</param>
/// <param name="Name">The channel name.</param>
/// <param name="MembersText">Display text listing the channel's members.</param>
public sealed record ChatChannelRow(long Id, string Name, string MembersText);
