/*
 * Wraps one named BIM value and its unit for display. It keeps a short text rounded to two
 * decimals, and a long text with more decimals plus the unit, which is set only when the two texts
 * differ.
 */
using System.Linq;
using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

public sealed class BimProperty : IBimDetail
{
    public string DisplayName { get; }

    public string DisplayValue { get; }

    public string LongDisplayValue { get; }

    public string DisplayUnit { get; }

    public BimProperty(string displayName, object value, BimInfoUnit unit)
    {
        var displayUnit = BimInfoUnitConverter.ConvertToDisplayUnit(unit);
        DisplayName = displayName;
        DisplayValue = FormatDisplayValue(value);

        // The comparison uses the long form without the unit. So 2.5 gives "2.5" both ways and
        // LongDisplayValue stays null, while 3.14159 gives "3.14" and a long form of "3.14159"
        // followed by the unit.
        if (DisplayValue != FormatLongDisplayValue(value))
        {
            LongDisplayValue = FormatLongDisplayValue(value, displayUnit);
        }

        DisplayUnit = displayUnit;
    }

    private static string FormatDisplayValue(object value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        if (value is double d)
        {
            // Tiny positive values would round to "0", so a bound is shown instead; the "0.##"
            // format follows the current culture.
            if (d > 0d && d < 0.01)
            {
                return "< 0.01";
            }

            return d.ToString("0.##");
        }

        return value.ToString();
    }

    private static string FormatLongDisplayValue(object value, string displayUnit)
    {
        var parts = new string[]
        {
            FormatLongDisplayValue(value),
            displayUnit
        };

        // Null or blank parts are dropped, so a missing unit adds no trailing space; if both parts
        // are empty the result is null.
        var joinedValue = string.Join(" ", parts.Where(s => !string.IsNullOrWhiteSpace(s)));
        return !string.IsNullOrEmpty(joinedValue) ? joinedValue : null;
    }

    private static string FormatLongDisplayValue(object value)
    {
        if (value is double d)
        {
            var decimals = 339;
            return d.ToString($"0.{new string('#', decimals)}");
        }

        return value?.ToString();
    }
}
