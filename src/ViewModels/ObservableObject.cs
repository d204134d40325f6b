/*
 * Gives view models change notification: SetProperty stores a value and raises PropertyChanged
 * under the calling property's name, and OnPropertyChanged notifies for computed or forwarded
 * properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using HR_OSC_VRChat.Infrastructure;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false and raises nothing, so callers can gate follow-up work on
        // the result.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
