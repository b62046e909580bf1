namespace Nexus.Retail.Shared.Utils;

public static class UnitConversionHelper
{
    /// <summary>
    /// Normalizes a unit string, mapping kilograms to grams and litres to millilitres.
    /// </summary>
    /// <param name="unit">The unit to convert.</param>
    /// <returns>Converted unit.</returns>
    public static string ConvertUnit(string unit)
    {
        // Null and empty input both yield an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(unit))
            return string.Empty;

        // Removing every space means " k g " still matches "kg"; a string of only spaces becomes
        // empty.
        unit = unit.Replace(" ", string.Empty);

        if (unit.Length == 0)
            return string.Empty;

        // Matching ignores case, but unmatched units return with their original casing, minus
        // spaces.
        return unit.ToLower() switch
        {
            "kg" => "g",
            "l" => "ml",
            _ => unit
        };
    }
}
