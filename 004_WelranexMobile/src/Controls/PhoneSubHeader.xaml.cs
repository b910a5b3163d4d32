#nullable disable
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Controls;

// Header for the phone screens: a back chevron plus a step title. On iOS it shows a
// "Back" label next to the chevron with a centred title and a slim hairline at the bottom
// edge; elsewhere the title sits leading beside the chevron and the hairline is transparent.
public partial class PhoneSubHeader : ContentView
{
    public PhoneSubHeader()
    {
        InitializeComponent();
    }

    // Screen step name shown next to the Back chevron.
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(
        nameof(Title),
        typeof(string),
        typeof(PhoneSubHeader),
        string.Empty,
        BindingMode.OneWay,
        propertyChanged: static (b, _, v) =>
        {
            var h = (PhoneSubHeader)b;
            // Both labels get the text on every platform; the XAML decides which one is visible,
            // so this never needs a platform check. A null title shows as empty.
            h.IosTitle.Text = (string)v ?? string.Empty;
            h.AndroidTitle.Text = (string)v ?? string.Empty;
        });

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    // Raised when Back is tapped so the host can route it to the correct signup step;
    // when unhandled, the default action is Shell back-nav ("..").
    public event EventHandler BackRequested;

    private async void OnBackTapped(object sender, TappedEventArgs e)
    {
        // Any subscriber at all takes over the tap completely, so Shell navigation is skipped and
        // the host must move between steps itself.
        if (BackRequested is { } handler)
        {
            handler(this, EventArgs.Empty);
            return;
        }

        // Without a subscriber, ".." pops one level of the current Shell route.
        await Shell.Current.GoToAsync("..");
    }
}
