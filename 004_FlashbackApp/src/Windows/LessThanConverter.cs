/*
 * Converts a bound number to true only when it is finite, above zero and below the parameter; 0,
 * NaN, infinity or a non-double value give false.
 */
using System.Globalization;
using System.Windows.Data;

namespace Flashback.App.Windows;

/// <summary>
/// True when the value is a positive, finite number below the parameter
/// threshold.
/// </summary>
public sealed class LessThanConverter : IValueConverter
{
    public static LessThanConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // An unparseable or missing parameter becomes NaN, so every comparison fails. Value 3.0
        // with parameter "10" gives true.
        var threshold = parameter switch
        {
            double d => d,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => double.NaN,
        };

        return value is double n && double.IsFinite(n) && n > 0 && n < threshold;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
