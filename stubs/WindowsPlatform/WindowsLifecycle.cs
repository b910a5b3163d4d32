// Stand-in for MAUI's Windows lifecycle hooks (Microsoft.Maui.LifecycleEvents: WindowsLifecycle,
// IWindowsLifecycleBuilder, AddWindows, OnWindowCreated), which exist only in MAUI's Windows
// build. Handlers are kept in MAUI's lifecycle event service under the event's name, so a host
// raises them through ILifecycleEventService.GetEventDelegates<WindowsLifecycle.OnWindowCreated>.
namespace Microsoft.Maui.LifecycleEvents;

public static class WindowsLifecycle
{
    public delegate void OnWindowCreated(Microsoft.UI.Xaml.Window window);
}

public interface IWindowsLifecycleBuilder : ILifecycleBuilder
{
}

public static class WindowsLifecycleExtensions
{
    public static ILifecycleBuilder AddWindows(this ILifecycleBuilder builder, Action<IWindowsLifecycleBuilder> configureDelegate)
    {
        configureDelegate?.Invoke(new LifecycleBuilder(builder));
        return builder;
    }

    private sealed class LifecycleBuilder : IWindowsLifecycleBuilder
    {
        private readonly ILifecycleBuilder _builder;

        public LifecycleBuilder(ILifecycleBuilder builder)
        {
            _builder = builder;
        }

        public void AddEvent<TDelegate>(string eventName, TDelegate action)
            where TDelegate : Delegate =>
            _builder.AddEvent(eventName, action);
    }
}

public static class WindowsLifecycleBuilderExtensions
{
    public static IWindowsLifecycleBuilder OnWindowCreated(this IWindowsLifecycleBuilder lifecycle, WindowsLifecycle.OnWindowCreated del)
    {
        lifecycle.AddEvent(nameof(WindowsLifecycle.OnWindowCreated), del);
        return lifecycle;
    }
}
