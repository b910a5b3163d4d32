/*
 * Builds the app's MauiApp by chaining the app type, barcode scanning, Windows window hooks, fonts
 * and a CollectionView handler, then sets process-wide entry chrome and the tunnel User-Agent, and
 * finally registers services and pages in the dependency container. Clients, stores and platform
 * services are singletons, so every page and view model resolved from the container shares one
 * instance of each. Pages and most view models are transient and are built fresh on each resolve.
 * All setup runs before Build, because the container and the static values are read by objects
 * created later.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Welranex.Mobile.Pages;
using Welranex.Mobile.Services;
using Welranex.Mobile.Services.Push;
using Welranex.Mobile.ViewModels;
using Welranex.Mobile.WinUI;
using BarcodeScanning;

namespace Welranex.Mobile;

public static class MauiProgram
{
    /// <summary>Device platform label for the User-Agent header.</summary>
    private static string PlatformLabel()
    {
        // DevicePlatform is a struct, so it has no compile-time constants —
        // compare with == rather than switch.
        var p = Microsoft.Maui.Devices.DeviceInfo.Current.Platform;
        // WinUI maps to "Windows Desktop" rather than a bare platform name, so the User-Agent
        // reads like "Welranex Windows Desktop 1.2.3".
        if (p == Microsoft.Maui.Devices.DevicePlatform.WinUI) return "Windows Desktop";
        if (p == Microsoft.Maui.Devices.DevicePlatform.Android) return "Android";
        if (p == Microsoft.Maui.Devices.DevicePlatform.iOS) return "iOS";
        if (p == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst) return "Mac";
        // Any platform not matched above falls through to the struct's own string form.
        return p.ToString();
    }

    /// <summary>
    /// Single entry point that returns the configured app; every registration must come before the
    /// Build call at the end.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
	        .UseBarcodeScanning()
	        .ConfigureLifecycleEvents(events =>
	        {
	            // Every new window gets the custom chrome and is handed to the
	            // tray service.
	            events.AddWindows(windows =>
	                windows.OnWindowCreated(w =>
	                {
	                    // Chrome is applied before tray attachment. The tray is looked up as
	                    // ISystemTray and cast to SystemTrayService, so if Services is null or
	                    // another implementation is registered, the cast yields null and attaching
	                    // is skipped.
	                    DesktopWindowChrome.Apply(w);
	                    (IPlatformApplication.Current?.Services.GetService(
	                        typeof(Welranex.Mobile.Services.ISystemTray))
	                        as SystemTrayService)
	                        ?.AttachToWindow(w);
	                }));
	        })
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that XAML FontFamily values refer to; the first
                // must name a bundled font file.
                fonts.AddFont("Poppins-Light.ttf", "PoppinsLight");
                fonts.AddFont("Poppins-Regular.ttf", "Poppins");
                fonts.AddFont("Poppins-Italic.ttf", "PoppinsItalic");
                fonts.AddFont("Poppins-Medium.ttf", "PoppinsMedium");
                fonts.AddFont("Poppins-SemiBold.ttf", "PoppinsSemiBold");
                fonts.AddFont("Poppins-Bold.ttf", "PoppinsBold");
                fonts.AddFont("GeistMono-Regular.ttf", "GeistMono");
            })
            .ConfigureMauiHandlers(handlers =>
            {
                // Maps CollectionView explicitly to the items CollectionViewHandler.
                handlers.AddHandler<CollectionView, Microsoft.Maui.Controls.Handlers.Items.CollectionViewHandler>();
            });

        // The shared field chrome is applied once at startup rather than per Entry.
        EntryFieldChrome.Apply();

        // Set before the container is built, so every tunnel session created later sends the same
        // header. Example: "Welranex Windows Desktop 1.2.3".
        TunnelSession.UserAgent = $"Welranex {PlatformLabel()} " +
            Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;

        // Register both the concrete type and the IPbxData interface.
        builder.Services.AddSingleton<FakePbxData>();
        // The factory calls the parameterless constructor, so the container injects nothing into
        // this client.
        builder.Services.AddSingleton<PbxApiClient>(sp => new PbxApiClient());
        builder.Services.AddSingleton<RealPbxData>();
        // The interface forwards to the RealPbxData singleton, so IPbxData and RealPbxData resolve
        // to the same object rather than two instances.
        builder.Services.AddSingleton<IPbxData>(sp => sp.GetRequiredService<RealPbxData>());
        builder.Services.AddSingleton<ChatApiClient>(sp => new ChatApiClient());
        builder.Services.AddSingleton<ChatLiveConnection>();
        builder.Services.AddSingleton<CallStateCache>();
        builder.Services.AddSingleton<ChatStore>();
        builder.Services.AddSingleton<DesktopUiState>();
        // Each interface is bound to one implementation here, so changing a binding changes it for
        // every consumer that asks for the interface.
        builder.Services.AddSingleton<IAudioRoute, NoopAudioRoute>();
        builder.Services.AddSingleton<ICallAudio, SoundFlowCallAudio>();
        builder.Services.AddSingleton<TunnelSession>();
        builder.Services.AddSingleton<TunnelReconnectSupervisor>();
        builder.Services.AddSingleton<PushCallTracker>();
        builder.Services.AddSingleton<PushRegistrations>();
        builder.Services.AddSingleton<INativeCallUi, NativeCallUiUnavailable>();
        builder.Services.AddSingleton<ICallKeepAlive, CallKeepAliveUnavailable>();
        builder.Services.AddSingleton<VoicemailPlayer>();
        builder.Services.AddSingleton<HotkeyDispatcher>();
        builder.Services.AddSingleton<IGlobalHotkeys, GlobalHotkeyService>();
        builder.Services.AddSingleton<IHeadsetControls, HidHeadsetService>();
        builder.Services.AddSingleton<ISystemTray, SystemTrayService>();
        builder.Services.AddSingleton<IStartOnSignIn, StartOnSignInService>();
        builder.Services.AddSingleton<IAppUpdates, AppUpdateService>();
        builder.Services.AddSingleton<CrmLaunchService>();
        builder.Services.AddSingleton<EnrollmentClient>(sp => new EnrollmentClient());
        builder.Services.AddSingleton<ConfigStore>();
        builder.Services.AddSingleton<ThemeService>();
        builder.Services.AddSingleton<TabBadges>();
        // A singleton, so every onboarding page that resolves it shares one instance across
        // navigations.
        builder.Services.AddSingleton<EnrollmentViewModel>();
        // Transient pages are constructed anew on each resolve; for example, OnboardingShell's QR
        // scan template gets a fresh QrScanPage each time it runs.
        builder.Services.AddTransient<SystemUrlPage>();
        builder.Services.AddTransient<QrScanPage>();
        builder.Services.AddTransient<SignInPage>();
        builder.Services.AddTransient<PairingCodePage>();
        builder.Services.AddTransient<ConnectErrorPage>();
        builder.Services.AddTransient<ProvisioningPage>();

        builder.Services.AddTransient<DialerViewModel>();
        builder.Services.AddTransient<ContactsViewModel>();

        builder.Services.AddTransient<ChatPage>();
        builder.Services.AddTransient<DirectoryPage>();

        builder.Services.AddTransient<AudioDevicesPage>();

        builder.Services.AddTransient<IncomingCallsPage>();

        // Transient view models give each page that resolves one its own instance, while the
        // singleton services they depend on stay shared.
        builder.Services.AddTransient<ConnectingViewModel>();
        builder.Services.AddTransient<ConnectingPage>();
        builder.Services.AddTransient<DirectoryViewModel>();
        builder.Services.AddTransient<ChatViewModel>();
        builder.Services.AddTransient<HistoryViewModel>();
        builder.Services.AddTransient<VoicemailViewModel>();
        builder.Services.AddTransient<MeetViewModel>();
        builder.Services.AddTransient<RecordingsViewModel>();
        builder.Services.AddTransient<InCallViewModel>();
        builder.Services.AddTransient<IncomingCallViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();

        builder.Services.AddTransient<DialerPage>();
        builder.Services.AddTransient<ContactsPage>();
        builder.Services.AddTransient<HistoryPage>();
        builder.Services.AddTransient<VoicemailPage>();
        builder.Services.AddTransient<InCallPage>();
        builder.Services.AddTransient<IncomingCallPage>();
        builder.Services.AddTransient<SettingsPage>();

        builder.Services.AddTransient<DesktopShellViewModel>();
        builder.Services.AddTransient<DesktopHostPage>();

        // Build fixes the registrations; services added to the collection after this point are not
        // visible to the built app.
        return builder.Build();
    }
}
