/*
 * Code-behind for a presence menu that raises SignOutTapped on a sign-out click and saves the note
 * through the bound DesktopShellViewModel when the note entry loses focus or is completed.
 */
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;
using System;

namespace Welranex.Mobile.Controls;

public partial class PresenceMenu
{
    public event EventHandler SignOutTapped;

    public PresenceMenu()
    {
        InitializeComponent();
    }

    private void OnBodyTapped(object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
    }

    private void OnSignOutClicked(object sender, EventArgs e)
    {
        SignOutTapped?.Invoke(this, EventArgs.Empty);
    }

    private void OnNoteFocusChanged(object sender, FocusEventArgs e)
    {
        // Losing focus also commits, so leaving the field saves the note.
        NoteFocusRing.IsVisible = e.IsFocused;
        if (!e.IsFocused)
        {
            CommitNote();
        }
    }

    private void OnNoteCompleted(object sender, EventArgs e)
    {
        CommitNote();
    }

    private void CommitNote()
    {
        // Nothing is saved unless the binding context is a DesktopShellViewModel; the save task is
        // not awaited.
        if (BindingContext is DesktopShellViewModel model)
        {
            _ = model.CommitPresenceNoteAsync();
        }
    }
}
