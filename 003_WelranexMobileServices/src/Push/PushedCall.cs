namespace Welranex.Mobile.Services.Push;

/// <summary>
/// The call a push notification announced.
/// </summary>
public sealed record PushedCall(
    string CallId,
    string Name,
    string Number)
{
    /// <summary>
    /// Whether the call is to be answered as soon as it arrives.
    /// </summary>
    public bool AnswerOnArrival { get; internal set; }
}
