/*
 * Turns a DialogButtonRole binding value into a button Style, looked up in application resources
 * by key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using HR_OSC_VRChat.Services.Dialogs;

namespace HR_OSC_VRChat.Converters;

public sealed class DialogButtonRoleToStyleConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-role values fall back to Primary, so an unbound button still gets the
        // primary style.
        var role = value is DialogButtonRole buttonRole
            ? buttonRole
            : DialogButtonRole.Primary;
        string resourceKey = role switch
        {
            DialogButtonRole.Secondary => "DialogSecondaryButtonStyle",
            DialogButtonRole.Danger => "DialogDangerButtonStyle",
            _ => "DialogPrimaryButtonStyle"
        };

        // Returns null when there is no Application or the key is not found.
        return Application.Current?.TryFindResource(resourceKey);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
