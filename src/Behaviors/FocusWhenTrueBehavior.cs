/*
 * Attached property that moves keyboard focus to an element when the bound value becomes true. If
 * the element has not loaded yet, focus waits for its Loaded event. The focus call itself is
 * posted to the dispatcher at Input priority, and it checks Focusable only when it runs.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace HR_OSC_VRChat.Behaviors;

public static class FocusWhenTrueBehavior
{
    public static readonly DependencyProperty FocusWhenTrueProperty =
        DependencyProperty.RegisterAttached(
            "FocusWhenTrue",
            typeof(bool),
            typeof(FocusWhenTrueBehavior),
            new PropertyMetadata(false, OnFocusWhenTrueChanged));

    public static bool GetFocusWhenTrue(DependencyObject element) =>
        (bool)element.GetValue(FocusWhenTrueProperty);

    public static void SetFocusWhenTrue(DependencyObject element, bool value) =>
        element.SetValue(FocusWhenTrueProperty, value);

    private static void OnFocusWhenTrueChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true acts. An unchanged value raises no callback, so refocusing needs
        // the value to go false and then back to true.
        if (d is not UIElement element || e.NewValue is not bool shouldFocus || !shouldFocus)
            return;

        if (element is FrameworkElement { IsLoaded: false } frameworkElement)
        {
            RoutedEventHandler? loadedHandler = null;
            loadedHandler = (_, _) =>
            {
                // The handler removes itself, so focus is requested once rather than on every
                // later Loaded.
                frameworkElement.Loaded -= loadedHandler;
                FocusElement(frameworkElement);
            };

            frameworkElement.Loaded += loadedHandler;
            return;
        }

        FocusElement(element);
    }

    private static void FocusElement(UIElement element)
    {
        _ = element.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                if (element.Focusable)
                    Keyboard.Focus(element);
            }));
    }
}
