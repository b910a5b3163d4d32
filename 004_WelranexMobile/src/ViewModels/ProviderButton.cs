/*
 * Turns one server-reported SSO option into a bindable button; tapping it runs the owning view
 * model's StartSsoAsync, which opens the authorize page and then the pairing-code step.
 */
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels;

/// <summary>One SSO provider button on the sign-in screen.</summary>
public sealed class ProviderButton
{
    public ProviderButton(SsoProviderOption option, EnrollmentViewModel owner)
    {
        Label = option.Label;
        // A missing or unparsable color falls back to the OpAccentInk theme color.
        Accent = !string.IsNullOrEmpty(option.Color) && Color.TryParse(option.Color, out var parsed)
            ? parsed
            : OperatorColors.Get("OpAccentInk");
        TapCommand = new Command(async () => await owner.StartSsoAsync());
    }

    public string Label { get; }
    public Color Accent { get; }
    public Command TapCommand { get; }
}
