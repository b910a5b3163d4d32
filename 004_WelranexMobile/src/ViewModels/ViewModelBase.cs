/*
 * Gives view models one Set helper, which stores a changed value and raises a change notice under
 * the calling property's name, returning false on equal values.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels;

/// <summary>Minimal INotifyPropertyChanged helper (avoids an MVVM package dependency).</summary>
public abstract class ViewModelBase : BindableObject
{
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
