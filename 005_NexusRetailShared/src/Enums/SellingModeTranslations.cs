/*
 * Maps each SellingType to the Romanian text stored in the database and back, exposing both
 * directions read-only.
 */
namespace Nexus.Retail.Shared.Enums;

public static class SellingModeTranslations
{
    private static readonly Dictionary<SellingType, string> _toDb = new()
    {
        [SellingType.SoldFromStock] = "Se vinde din stoc",
        [SellingType.MadeToOrder] = "Se produce la vanzare",
        [SellingType.ProducedWhereRecipeExists] = "Se produce unde exista reteta"
    };

    /// <summary>
    /// Inverts _toDb, so it must be declared after it; duplicate texts would make ToDictionary
    /// throw.
    /// </summary>
    private static readonly Dictionary<string, SellingType> _fromDb =
        _toDb.ToDictionary(kv => kv.Value, kv => kv.Key);

    public static IReadOnlyDictionary<SellingType, string> ToDb => _toDb;
    public static IReadOnlyDictionary<string, SellingType> FromDb => _fromDb;
}
