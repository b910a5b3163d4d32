using System;
using Microsoft.Maui.Controls;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

public partial class InCallPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Shared handler for every transfer keypad button; the button's Text is appended as the digit,
    /// so each button's label must be exactly the character to add.
    /// </summary>
    private void OnTransferDigitClicked(object? sender, EventArgs e)
    {
        // Find the binding context (view model)
        if (BindingContext is InCallViewModel viewModel && 
            sender is Button button)
        {
            // Append the digit to the transfer number
            viewModel.TransferTarget += button.Text;
        }
    }
}
