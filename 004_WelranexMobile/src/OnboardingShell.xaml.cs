using Microsoft.Extensions.DependencyInjection;
using Welranex.Mobile.Pages;

namespace Welranex.Mobile;

/// <summary>
/// Shell hosting the onboarding, sign-in, pairing, provisioning and error
/// screens. On desktop it opens on the system URL page; elsewhere it opens on
/// the QR scanner.
/// </summary>
public partial class OnboardingShell : Shell
{
    public OnboardingShell()
    {
        InitializeComponent();
        // Registered in code because these pages are pushed by route name and have no ShellContent
        // in the markup.
        Routing.RegisterRoute("signin", typeof(SignInPage));
        Routing.RegisterRoute("pairingcode", typeof(PairingCodePage));
        Routing.RegisterRoute("connecterror", typeof(ConnectErrorPage));
        Routing.RegisterRoute("provisioning", typeof(ProvisioningPage));

        // Off the desktop the shell opens on the QR scanner instead; the system
        // URL page stays reachable as a fallback route.
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Idiom != Microsoft.Maui.Devices.DeviceIdiom.Desktop)
        {
            // Registered only on this branch; on desktop "systemurl" is already the root content,
            // so a second route to the same page is not needed there.
            Routing.RegisterRoute("systemurl-fallback", typeof(SystemUrlPage));
            // Clears the XAML-declared system URL item so the QR scanner becomes the only root.
            Items.Clear();
            Items.Add(new ShellContent
            {
                Route = "qrscan",
                ContentTemplate = new DataTemplate(() =>
                    IPlatformApplication.Current!.Services.GetRequiredService<QrScanPage>()),
            });
        }
    }
}
