/*
 * Raises PropertyChanged for view models. SetProperty stores a value and raises the event only
 * when the value differs by the type's default equality, returning whether it changed.
 * OnPropertyChanged raises the event directly.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Flashback.App.ViewModels;

/// <summary>Base class for view models that raise property-change notifications.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values, including two nulls, return false and raise no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // The field is assigned before the event, so handlers that read the property see the new
        // value.
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
