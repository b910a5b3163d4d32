using BarcodeScanning;
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// First onboarding screen off the desktop: the camera looks for the pairing QR code, and a read
/// code is redeemed straight away. The code's text is the pairing link
/// <c>{system address}/api/provision/{pairing code}</c>, the same request a typed pairing code
/// makes, so it carries both the system URL and the code.
/// </summary>
public partial class QrScanPage : ContentPage
{
    private const string ProvisionPath = "/api/provision/";

    private readonly EnrollmentViewModel _vm;

    public QrScanPage(EnrollmentViewModel vm)
    {
        // BindingContext is set before InitializeComponent so compiled bindings resolve against
        // the view model immediately.
        BindingContext = _vm = vm;
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The camera looks only while this page is on screen, so a code read during provisioning
        // or on the address page is not redeemed twice.
        Camera.CameraEnabled = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Camera.CameraEnabled = false;
    }

    private async void OnDetectionFinished(object? sender, DetectionFinishedEventArgs e)
    {
        // A second detection while a redeem is in flight is dropped.
        if (_vm.Busy) return;

        if (!TryReadPairingLink(e.Text, out var baseUrl, out var code))
        {
            ScanError.Text = "That QR code isn't a Welranex pairing code.";
            ScanError.IsVisible = true;
            return;
        }

        ScanError.IsVisible = false;
        Camera.CameraEnabled = false;
        // Pushes the provisioning page; on a refused code it comes back here with PairingError set.
        await _vm.RedeemScannedAsync(baseUrl, code);
    }

    /// <summary>
    /// Splits <c>https://pbx.example.com/api/provision/ABCD-1234</c> into the system URL
    /// (<c>https://pbx.example.com</c>, normalized the way a typed address is) and the code.
    /// </summary>
    private static bool TryReadPairingLink(string? text, out string baseUrl, out string code)
    {
        baseUrl = "";
        code = "";
        if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !uri.AbsolutePath.StartsWith(ProvisionPath, StringComparison.OrdinalIgnoreCase))
            return false;

        code = Uri.UnescapeDataString(uri.AbsolutePath[ProvisionPath.Length..].Trim('/'));
        if (code.Length == 0 || code.Contains('/')) return false;
        return EnrollmentClient.TryNormalizeBaseUrl(uri.GetLeftPart(UriPartial.Authority), out baseUrl, out _);
    }

    private async void OnEnterAddressTapped(object sender, TappedEventArgs e)
    {
        // The address page's "Scan instead" link comes back here with "..".
        await Shell.Current.GoToAsync("systemurl-fallback");
    }
}
