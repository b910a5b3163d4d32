namespace Welranex.Mobile.Services;

/// <summary>
/// The outcome of a sign-in.
/// </summary>
public enum SignInStatus
{
    /// <summary>The session now exists; carry on to the dashboard.</summary>
    Success,

    /// <summary>TOTP is on - ask for a code.</summary>
    TwoFactorRequired,

    /// <summary>The account has to be enrolled before it can sign in.</summary>
    EnrollmentRequired,

    /// <summary>Credentials rejected.</summary>
    InvalidCredentials,

    /// <summary>Transport failure, or a response that couldn't be used.</summary>
    Failed
}
