using System.Globalization;
using System.Windows.Data;

namespace PackingEvidence.App.Converters;

/// <summary>
/// Shows a dash for empty text, so a station card keeps its line (and its height) while no
/// package is open.
/// </summary>
public sealed class EmptyToVisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string { Length: > 0 } text ? text : "–";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
