/*
 * Picks a brush for a RegistrationStatus binding value: non-status input gets gray, and each
 * status maps to a key looked up in application resources.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Telraria.Core.Enums;

namespace Telraria.UI.Converters;

public sealed class RegistrationStatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not RegistrationStatus status)
        {
            return Brushes.Gray;
        }

        // Statuses other than Registered, Registering and Failed fall to the disabled-text key.
        var brushKey = status switch
        {
            RegistrationStatus.Registered => "SuccessBrush",
            RegistrationStatus.Registering => "WarningBrush",
            RegistrationStatus.Failed => "DangerBrush",
            _ => "TextDisabledBrush",
        };

        // Falls back to gray when there is no current Application or the key does not resolve to a
        // Brush.
        if (Application.Current?.TryFindResource(brushKey) is Brush brush)
        {
            return brush;
        }

        return Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
