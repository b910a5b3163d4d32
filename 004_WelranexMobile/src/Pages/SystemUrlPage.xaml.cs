/*
 * Shares the injected enrollment view model with its XAML, shows UrlFocusRing only while the
 * watched control has focus, and returns to the previous Shell page on tap.
 */
namespace Welranex.Mobile.Pages;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Welranex.Mobile.ViewModels;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SystemUrlPage : ContentPage
{
public SystemUrlPage(EnrollmentViewModel vm)
{
BindingContext = vm;
InitializeComponent();
}

private void OnUrlFocusChanged(object sender, FocusEventArgs e) => UrlFocusRing.IsVisible = e.IsFocused;

private async void OnScanInsteadTapped(object sender, TappedEventArgs e)
{
// ".." pops one level off the Shell navigation stack.
await Shell.Current.GoToAsync("..");
}
}
