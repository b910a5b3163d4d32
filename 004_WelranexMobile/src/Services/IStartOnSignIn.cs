namespace Welranex.Mobile.Services;

/// <summary>Starting the app when the user signs in to the computer.</summary>
public interface IStartOnSignIn
{
    /// <summary>True where the platform has a sign-in start-up entry (Windows).</summary>
    bool IsSupported { get; }

    bool IsEnabled { get; }

    /// <summary>Why the setting cannot be changed (e.g. turned off in the system settings); null when it can.</summary>
    string? DisabledReason { get; }

    /// <summary>Asks for the change; IsEnabled reads back what the platform accepted.</summary>
    void SetEnabled(bool enabled);
}
