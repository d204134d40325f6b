/*
 * Value converter for DialogTone bindings whose reverse direction throws NotSupportedException, so
 * it suits only one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using HR_OSC_VRChat.Services.Dialogs;

namespace HR_OSC_VRChat.Converters;

public sealed partial class DialogToneToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-tone values fall back to Accent, the tone a reset dialog host carries.
        string resourceKey = value is DialogTone.Attention
            ? "DialogAttentionBrush"
            : "DialogAccentBrush";

        // Returns null when there is no Application or the key is not found.
        return Application.Current?.TryFindResource(resourceKey);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
