namespace Welranex.Mobile.Pages;

public partial class ChatDesktopView : ContentView
{
}
