using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls.Xaml;
using System.Windows.Input;

namespace Welranex.Mobile.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PhoneDialerView : ContentView
{
    /// <summary>
    /// Fires with the number to call when the user accepts a suggestion or
    /// taps the Call button. When nothing subscribes, the view model dials
    /// the number itself.
    /// </summary>
    public event EventHandler<string>? CallRequested;

    private Grid Root;
    private VerticalStackLayout DisplayArea;

    public PhoneDialerView()
    {
        InitializeComponent();
    }

    public static readonly BindableProperty TabletProperty =
        BindableProperty.Create(nameof(Tablet), typeof(bool), typeof(PhoneDialerView), false,
            propertyChanged: (b, oldV, newV) => ((PhoneDialerView)b).ApplyTablet((bool)newV));

    /// <summary>True for the tablet layout: the second row sizes to its
    /// content, the whole pad is centered vertically and the display sits
    /// at the top of its area.</summary>
    public bool Tablet
    {
        get => (bool)GetValue(TabletProperty);
        set => SetValue(TabletProperty, value);
    }

    private void ApplyTablet(bool tablet)
    {
        if (!tablet) return;
        // Replaces the second row definition, so Root must declare at least two rows.
        Root.RowDefinitions[1] = new RowDefinition(GridLength.Auto);
        Root.VerticalOptions = LayoutOptions.Center;
        DisplayArea.VerticalOptions = LayoutOptions.Start;
    }

    /// <summary>
    /// Null until a DialerViewModel is bound, and both tap handlers then do nothing.
    /// </summary>
    private DialerViewModel? Vm => BindingContext as DialerViewModel;

    private void OnCallTapped(object? sender, TappedEventArgs e)
    {
        if (Vm is null) return;
        // A subscriber takes over dialing completely, so the view model's call command runs only
        // when no one listens.
        if (CallRequested is { } handler)
        {
            // With a listener present, an empty number raises nothing and returns, without falling
            // back to the view model.
            if (Vm.Number.Length > 0) handler(this, Vm.Number);
            return;
        }
        Vm.CallCommand.Execute(null);
    }

    private void OnMatchTapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored unless the tapped element is bound to a DialerSuggestion and a
        // DialerViewModel is the binding context.
        if ((sender as BindableObject)?.BindingContext is not DialerSuggestion suggestion || Vm is null)
            return;
        if (CallRequested is { } handler)
        {
            handler(this, suggestion.Number);
            return;
        }
        Vm.DialSuggestionAsync(suggestion);
    }
}
