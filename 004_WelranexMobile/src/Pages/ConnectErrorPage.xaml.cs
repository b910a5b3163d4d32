/*
 * Page whose XAML binds to the enrollment view model passed to its constructor.
 */
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

public partial class ConnectErrorPage : ContentPage
{
    public ConnectErrorPage(EnrollmentViewModel vm)
    {
        BindingContext = vm;
        InitializeComponent();
    }
}
