namespace Welranex.Mobile.Services;

/// <summary>Result of POST /api/me/cti/dial: <see cref="Started"/> is true once the PBX has sent SIP INVITE.</summary>
public sealed record PbxCtiDialResult
{
    /// <summary>
    /// Means the INVITE was sent, not that the call was answered. False when the field is absent.
    /// </summary>
    public bool Started { get; init; }
}
