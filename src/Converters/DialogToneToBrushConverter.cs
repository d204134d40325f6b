/*
 * Value converter for DialogTone bindings whose reverse direction throws NotSupportedException, so
 * it suits only one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using HR_OSC_VRChat.Services.Dialogs;

namespace HR_OSC_VRChat.Converters;

public sealed partial class DialogToneToBrushConverter : IValueConverter
{
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
