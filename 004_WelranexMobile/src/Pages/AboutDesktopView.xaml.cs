/*
 * A MAUI ContentView whose constructor builds the layout declared in its XAML.
 */
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Pages;

public partial class AboutDesktopView : ContentView
{
    public AboutDesktopView()
    {
        InitializeComponent();
    }
}
