// Part of the MAUI platform host stand-in: starts the app the way the platform does and raises the
// window lifecycle. Desktop goes through the WinUI application (new WinUI.App(), whose
// MauiWinUIApplication stand-in calls CreateMauiApp()); phone and tablet call
// MauiProgram.CreateMauiApp() directly. It also shows the app's alerts, action sheets and prompts
// the way a platform does, here on the text screen.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Welranex.Mobile;

namespace MauiHost;

public sealed class HostApp : IKeyedServiceProvider
{
    private IServiceProvider _services = null!;

    public IServiceProvider Services => _services;
    public Application Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    /// <summary>An alert, action sheet or prompt the app is waiting on, with the answers it offers.</summary>
    public sealed record Dialog(string Text, IReadOnlyList<(string Label, Action<string?> Answer)> Options, bool TakesText);

    public Dialog? PendingDialog { get; private set; }

    /// <summary>Must run on the main thread, after <see cref="HostPlatform.Install"/>.</summary>
    public static HostApp Start()
    {
        var host = new HostApp();
        if (HostPlatform.Idiom == "desktop")
        {
            var winApp = new Welranex.Mobile.WinUI.App();
            winApp.Launch();
            host._services = winApp.Services;
        }
        else
        {
            var maui = MauiProgram.CreateMauiApp();
            IPlatformApplication.Current = new PhonePlatformApplication(maui.Services);
            host._services = maui.Services;
        }
        host.Application = (Application)host._services.GetRequiredService<IApplication>();
        // The platform's context: the app's services, plus the dialogs this host shows.
        var context = new MauiContext(host);
        host.Window = (Window)((IApplication)host.Application).CreateWindow(new ActivationState(context));
        // The native window: it hands the MAUI context to everything the window holds.
        var handler = new HostWindowHandler();
        handler.SetMauiContext(context);
        host.Window.Handler = handler;
        // As a platform window does once it is up: the window's alert manager subscribes to the
        // dialogs its context offers.
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
        var alerts = typeof(Window).GetProperty("AlertManager", flags)!.GetValue(host.Window)!;
        var subscribe = alerts.GetType().GetMethod("Subscribe", flags)!;
        subscribe.Invoke(alerts, null);
        // A new root page drops the subscription; the platform window takes it up again.
        host.Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page)) HostPlatform.Main.Dispatch(() => subscribe.Invoke(alerts, null));
        };
        foreach (var created in host._services.GetRequiredService<ILifecycleEventService>()
                     .GetEventDelegates<WindowsLifecycle.OnWindowCreated>(nameof(WindowsLifecycle.OnWindowCreated)))
            created(new Microsoft.UI.Xaml.Window());
        ((IWindow)host.Window).Created();
        ((IWindow)host.Window).Activated();
        return host;
    }

    public object? GetService(Type serviceType) => _services.GetService(serviceType);

    /// <summary>MAUI asks the platform's services for these under its dialog keys.</summary>
    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)((_, a)
            => Ask($"{a.Title}: {a.Message}", false, (a.Accept, true), (a.Cancel, false))),
        "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)((_, a)
            => Ask(a.Title ?? "", false, a.Buttons.Select(b => ((string?)b, b)).Append((a.Destruction, a.Destruction ?? ""))
                .Append((a.Cancel, a.Cancel ?? "")).ToArray())),
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)((_, a)
            => Ask($"{a.Title}: {a.Message}", true, (a.Accept, ""), (a.Cancel, null!))),
        _ => ((IKeyedServiceProvider)_services).GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}.");

    /// <summary>A dialog waits on the text screen until a person answers it.</summary>
    Task<T> Ask<T>(string text, bool takesText, params (string? Label, T Value)[] options)
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        PendingDialog = new Dialog(text, options.Where(o => !string.IsNullOrEmpty(o.Label)).Select(o =>
            (o.Label!, (Action<string?>)(typed =>
            {
                PendingDialog = null;
                answer.TrySetResult(takesText && o.Value is string && typed is not null ? (T)(object)typed : o.Value);
            }))).ToList(), takesText);
        return answer.Task;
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
