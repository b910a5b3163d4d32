using System.Linq;
using System.Threading.Tasks;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Welranex.Mobile.Pages
{
    // Ceremony screen shown while the device enrolls with the server.
    //
    // It binds to EnrollmentViewModel, so the page is a projection of the
    // enrollment state rather than something it drives.
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProvisioningPage : ContentPage
    {
        private bool _pulsing;
        private Task? _pulse;

        public ProvisioningPage(EnrollmentViewModel vm)
        {
            // Set the view model before InitializeComponent so the compiled bindings resolve
            // against it from the start.
            BindingContext = vm;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _pulsing = true;
            // Fire-and-forget on purpose: OnAppearing must return, and the loop runs until
            // OnDisappearing clears the flag. A loop still running from the last appearance sees
            // the flag set again and carries on, so no second loop starts.
            if (_pulse is { IsCompleted: false }) return;
            _pulse = PulseAsync();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _pulsing = false;
        }

        // A four-dot wait, the identity's stand-in for an indeterminate spinner.
        private async Task PulseAsync()
        {
            var dots = new[] { Dot1, Dot2, Dot3, Dot4 };
            while (_pulsing)
            {
                await Task.WhenAll(dots.Select(d => d.FadeToAsync(0.25, 600, Easing.SinInOut)));
                // Check again after the fade-out so that leaving the page stops the loop before
                // another fade-in starts.
                if (!_pulsing) break;
                await Task.WhenAll(dots.Select(d => d.FadeToAsync(1.0, 600, Easing.SinInOut)));
            }
            // Put every dot back to full opacity, since the loop can end while the dots are faded.
            foreach (var d in dots) d.Opacity = 1;
        }
    }
}
