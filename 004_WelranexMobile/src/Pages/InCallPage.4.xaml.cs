using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Pages;

/// <summary>
/// Page d'appel en cours. Header (nom + station + timer + recording/hold),
/// action grid 4×2, keypad DTMF modal, consultation banner et barre de
/// contrôle inférieure (hang up rouge + 4 quick controls : mute, hold,
/// keypad, transfer). Le bouton back est désactivé : pendant un appel, le
/// seul moyen de raccrocher est le bouton rouge.
/// </summary>
public partial class InCallPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Returning true marks the back press as handled, so MAUI never pops this page; returning
    /// false or calling base would navigate away while the call stays active.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // L'user ne peut PAS sortir de l'écran pendant un appel sans
        // raccrocher explicitement via le bouton rouge.
        return true;
    }
}
