namespace Welranex.Mobile.Pages;

using Welranex.Mobile.ViewModels;
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

/// <summary>
/// <see cref="SignInPage"/> is the sign-in screen. It shows one button for each sign-in provider,
/// drawn in the provider's accent colour and labelled with its name.
/// </summary>
public partial class SignInPage : ContentPage
{
	public SignInPage(EnrollmentViewModel vm)
	{
		BindingContext = vm;
		InitializeComponent();
		BindableLayout.SetItemTemplate(ProvidersHost, ProviderButtonTemplate);
	}

	/// <summary>Template for a single provider button.</summary>
	internal static DataTemplate ProviderButtonTemplate => new(() =>
	{
		var button = new Button();
		button.SetBinding(Button.BackgroundColorProperty, static (ProviderButton provider) => provider.Accent);
		button.SetBinding(Button.TextProperty, static (ProviderButton provider) => provider.Label);
		button.SetBinding(Button.CommandProperty, static (ProviderButton provider) => provider.TapCommand);
		return button;
	});
}
