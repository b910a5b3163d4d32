// Stand-in for MAUI's Windows application base (Microsoft.Maui.MauiWinUIApplication, a WinUI
// Application) together with the InitializeComponent WinUI generates from an App.xaml that
// declares nothing. Launch does what WinUI's launch of the app does for MAUI: build the MauiApp
// from CreateMauiApp and make this the current platform application.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui;

public abstract class MauiWinUIApplication : IPlatformApplication
{
    public IServiceProvider Services { get; protected set; } = null!;

    public IApplication Application { get; protected set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    /// <summary>Loads App.xaml; it declares no resources, so there is nothing to load.</summary>
    public void InitializeComponent()
    {
    }

    /// <summary>
    /// What Windows runs once the app object exists: the MauiApp is built, this becomes
    /// IPlatformApplication.Current, and the MAUI application is resolved from its services.
    /// Windows are created by the host afterwards.
    /// </summary>
    public void Launch()
    {
        IPlatformApplication.Current = this;
        MauiApp mauiApp = CreateMauiApp();
        Services = mauiApp.Services;
        Application = Services.GetRequiredService<IApplication>();
    }
}
