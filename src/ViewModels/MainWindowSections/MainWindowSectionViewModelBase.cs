/*
 * Serves as the base for window-section view models that each present a slice of one shared root
 * view model. The constructor subscribes to the root's PropertyChanged and ErrorsChanged events
 * and re-raises them on this object, but only for the property names the subclass lists. Error
 * queries go straight to the root. Dispose removes both subscriptions; until it runs, the root's
 * events keep the section alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace HR_OSC_VRChat.ViewModels.MainWindowSections;

public abstract class MainWindowSectionViewModelBase : ObservableObject, INotifyDataErrorInfo, IDisposable
{
    private readonly MainViewModel _root;
    private readonly HashSet<string> _forwardedProperties;
    private readonly HashSet<string> _forwardedErrorProperties;
    private bool _isDisposed;

    protected MainWindowSectionViewModelBase(
        MainViewModel root,
        IEnumerable<string> forwardedProperties,
        IEnumerable<string>? forwardedErrorProperties = null)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        // Ordinal sets make the name check exact and case-sensitive; a null list is treated as
        // empty, so nothing is forwarded.
        _forwardedProperties = new HashSet<string>(forwardedProperties ?? Array.Empty<string>(), StringComparer.Ordinal);
        _forwardedErrorProperties = new HashSet<string>(forwardedErrorProperties ?? Array.Empty<string>(), StringComparer.Ordinal);

        _root.PropertyChanged += RootPropertyChanged;
        _root.ErrorsChanged += RootErrorsChanged;
    }

    protected MainViewModel Root => _root;

    /// <summary>
    /// Reflects the root's overall error state, not just the forwarded fields.
    /// </summary>
    public bool HasErrors => _root.HasErrors;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName)
        => _root.GetErrors(propertyName);

    protected void ForwardAllRelevantProperties()
    {
        foreach (string propertyName in _forwardedProperties)
        {
            OnPropertyChanged(propertyName);
        }
    }

    protected void ForwardProperty(string? propertyName)
    {
        if (propertyName is not null && _forwardedProperties.Contains(propertyName))
        {
            OnPropertyChanged(propertyName);
        }
    }

    protected void ForwardErrors(string? propertyName)
    {
        // A blank name means any error may have changed, so each forwarded error field is
        // announced, then HasErrors.
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            // With no forwarded error fields nothing is raised, not even HasErrors.
            if (_forwardedErrorProperties.Count == 0)
            {
                return;
            }

            foreach (string forwardedPropertyName in _forwardedErrorProperties)
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(forwardedPropertyName));
            }

            OnPropertyChanged(nameof(HasErrors));
            return;
        }

        if (!_forwardedErrorProperties.Contains(propertyName))
        {
            return;
        }

        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        // HasErrors is re-announced after each forwarded change because it delegates to the root
        // and has no setter of its own.
        OnPropertyChanged(nameof(HasErrors));
    }

    private void RootPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Null or empty property names mean “refresh all properties”, so replay every forwarded one.
        if (string.IsNullOrWhiteSpace(e.PropertyName))
        {
            ForwardAllRelevantProperties();
            return;
        }

        ForwardProperty(e.PropertyName);
    }

    private void RootErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        ForwardErrors(e.PropertyName);
    }

    /// <summary>
    /// Releases the root view model subscriptions for section-specific presenters that are no longer rendered.
    /// </summary>
    public void Dispose()
    {
        // A second call returns early, so the handlers are removed only once.
        if (_isDisposed)
        {
            return;
        }

        _root.PropertyChanged -= RootPropertyChanged;
        _root.ErrorsChanged -= RootErrorsChanged;
        _isDisposed = true;
    }
}
