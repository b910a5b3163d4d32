/*
 * WinUI application entry that loads its XAML, then lets MauiProgram.CreateMauiApp build the app.
 */
using Microsoft.UI.Xaml;
using Microsoft.Maui.Hosting;

namespace Welranex.Mobile.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
