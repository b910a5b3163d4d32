namespace Welranex.Mobile.Pages;

public partial class InCallPage : ContentPage, IQueryAttributable
{
}
