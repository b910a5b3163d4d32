// Part of the MAUI platform host stand-in: starts the app the way the platform does and raises the
// window lifecycle. Desktop goes through the WinUI application (new WinUI.App(), whose
// MauiWinUIApplication stand-in calls CreateMauiApp()); phone and tablet call
// MauiProgram.CreateMauiApp() directly.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Welranex.Mobile;

namespace MauiHost;

public sealed class HostApp
{
    public required IServiceProvider Services { get; init; }
    public required Application Application { get; init; }
    public required Window Window { get; init; }

    /// <summary>An alert, action sheet or prompt the app is waiting on, with the answers it offers.</summary>
    public sealed record Dialog(string Text, IReadOnlyList<(string Label, Action<string?> Answer)> Options, bool TakesText);

    public Dialog? PendingDialog { get; private set; }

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
        var host = new HostApp { Services = services, Application = app, Window = window };
        host.ShowDialogsOnScreen();
        return host;
    }

    /// <summary>
    /// The platform shows the app's alerts, action sheets and prompts: here they wait on the text
    /// screen until a person answers them.
    /// </summary>
    void ShowDialogsOnScreen()
    {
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
        Func<Page, AlertArguments, Task<bool>> alert = (_, a) => Ask($"{a.Title}: {a.Message}", false, (a.Accept, true), (a.Cancel, false));
        Func<Page, ActionSheetArguments, Task<string>> sheet = (_, a) => Ask(a.Title ?? "", false,
            a.Buttons.Select(b => ((string?)b, b)).Append((a.Destruction, a.Destruction ?? "")).Append((a.Cancel, a.Cancel ?? "")).ToArray());
        Func<Page, PromptArguments, Task<string>> prompt = (_, a) => Ask($"{a.Title}: {a.Message}", true, (a.Accept, ""), (a.Cancel, null!));
        const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;
        var manager = typeof(Window).GetProperty("AlertManager", Instance)!.GetValue(Window)!;
        var subscriptionType = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.DelegateAlertSubscription")!;
        var subscriptionInterface = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        var noFallback = System.Linq.Expressions.Expression.Lambda(typeof(Func<>).MakeGenericType(subscriptionInterface),
            System.Linq.Expressions.Expression.Constant(null, subscriptionInterface)).Compile();
        var subscription = subscriptionType.GetConstructors(Instance | BindingFlags.Public)[0].Invoke([alert, sheet, prompt, noFallback]);
        manager.GetType().GetField("_subscription", Instance)!.SetValue(manager, subscription);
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
