// Part of the MAUI platform host stand-in: starts the app the way the platform does and raises the
// window lifecycle. Desktop goes through the WinUI application (new WinUI.App(), whose
// MauiWinUIApplication stand-in calls CreateMauiApp()); phone and tablet call
// MauiProgram.CreateMauiApp() directly.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Welranex.Mobile;

namespace MauiHost;

public sealed class HostApp
{
    public required IServiceProvider Services { get; init; }
    public required Application Application { get; init; }
    public required Window Window { get; init; }

    /// <summary>Must run on the main thread, after <see cref="HostPlatform.Install"/>.</summary>
    public static HostApp Start()
    {
        IServiceProvider services;
        if (HostPlatform.Idiom == "desktop")
        {
            var winApp = new Welranex.Mobile.WinUI.App();
            winApp.Launch();
            services = winApp.Services;
        }
        else
        {
            var maui = MauiProgram.CreateMauiApp();
            IPlatformApplication.Current = new PhonePlatformApplication(maui.Services);
            services = maui.Services;
        }
        var app = (Application)services.GetRequiredService<IApplication>();
        var context = new MauiContext(services);
        var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
        // The native window: it hands the MAUI context to everything the window holds.
        var handler = new HostWindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        foreach (var created in services.GetRequiredService<ILifecycleEventService>()
                     .GetEventDelegates<WindowsLifecycle.OnWindowCreated>(nameof(WindowsLifecycle.OnWindowCreated)))
            created(new Microsoft.UI.Xaml.Window());
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return new HostApp { Services = services, Application = app, Window = window };
    }

    sealed class HostWindowHandler() : Microsoft.Maui.Handlers.ElementHandler<IWindow, object>(new PropertyMapper<IWindow, HostWindowHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    sealed class PhonePlatformApplication(IServiceProvider services) : IPlatformApplication
    {
        public IServiceProvider Services { get; } = services;
        public IApplication Application => Services.GetRequiredService<IApplication>();
    }
}
