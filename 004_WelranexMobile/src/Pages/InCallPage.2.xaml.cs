using Welranex.Mobile.ViewModels;
using System;
using System.Collections.Generic;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.Pages;

/// <summary>
/// The in-call overlay. Pushed modally by <see cref="Services.CallSessionService"/> when a call
/// starts (whether it was incoming and accepted, or outgoing), and popped when the call ends — no
/// matter how it ended. Being separate from SoftPhonePage means every call, outgoing ones included,
/// gets the full in-call screen, and incoming ones participate in the native multi-incoming
/// selection prompt that <see cref="Services.CallNotificationHost"/> provides.
/// </summary>
public partial class InCallPage : ContentPage, IQueryAttributable
{
    private readonly InCallViewModel _vm;

    // Guards against popping the page twice if InCallEnded fires after the user already backed out
    // (which end the call anyway, but the event may still be in flight).
    private bool _popped;

    public InCallPage(InCallViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        // The page subscribes for its whole lifetime and never unsubscribes, so the view model
        // keeps a reference to it.
        vm.CallEnded += OnCallEnded;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }

    protected override bool OnBackButtonPressed()
    {
        // End the call before the page goes away, or it would leak for the rest of the process
        // (the platform controls ride a foreground service and a call-route claim).
        _popped = true;
        // The null-conditional lets back navigation still proceed when no end command is bound.
        _vm.EndCallCommand?.Execute(null);
        return base.OnBackButtonPressed();
    }

    private void OnCallEnded()
    {
        // This page is several levels deep in the navigation stack (OnboardingPage wraps in a
        // NavigationPage and the phone home screen pushes on top), so popping down to it lands
        // exactly underneath. PopToRootAsync would jump all the way back to OnboardingPage.
        if (_popped) return;
        _popped = true;

        // The flag is set before dispatching, so a CallEnded raised again before this callback
        // runs still returns early.
        Dispatcher.Dispatch(async () =>
        {
            try
            {
                // Navigation is read inside the dispatched callback, so the pop runs on the UI
                // thread even when CallEnded is raised from a call-stack thread.
                var nav = Navigation;
                // An empty stack has nothing to pop, so the check skips PopAsync rather than
                // letting it throw.
                if (nav.NavigationStack.Count > 0)
                    await nav.PopAsync();
            }
            catch { }
        });
    }
}
