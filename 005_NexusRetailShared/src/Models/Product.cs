/*
 * Defines the product entity for the retail.Product table, keyed by WorkplaceId and then a
 * database-generated Id, and made serializable with MemoryPack. Title, Description and the two
 * GetLocalized methods all read ProductTexts through GetLocalizedValue, passing "RO" as the
 * fallback country code. The [NotMapped] members hold values that are not stored in this table.
 */
using MemoryPack;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Utils;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace Nexus.Retail.Shared.Models;

[Table("Product", Schema = "retail")]
[MemoryPackable]
public partial class Product
{
    /// <summary>
    /// Id alone is not the key; a row is identified by the pair (WorkplaceId, Id), with WorkplaceId
    /// as the first key column.
    /// </summary>
    [Key]
    [Column(Order = 1)]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public decimal Id { get; set; }

    [Key]
    [Column(Order = 0)]
    public short WorkplaceId { get; set; }
    public decimal Discount { get; set; }
    public bool IsActive { get; set; } = true;
    public bool EnableIngredients { get; set; } = false;
    public int OrderIndex { get; set; } = 0;
    public ProductType ProductType { get; set; } = ProductType.Product;

    public List<ProductOptionCategory> ProductOptionCategories { get; set; } = new();
    /// <summary>
    /// Unlike the other lists, ProductTexts has no initializer, so every localized member depends
    /// on it being set.
    /// </summary>
    public List<ProductText> ProductTexts { get; set; }
    public List<OptionCategory>? OptionCategories { get; set; }
    public List<ComboOptionsArticle> ComboOptionItems { get; set; } = new();

    [NotMapped]
    public bool IsAvailable { get; set; } = true;

    [NotMapped]
    public decimal Price { get; set; }

    /// <summary>
    /// The result is computed on each read from the current thread culture, so the same product can
    /// return different titles under different cultures; it is left out of MemoryPack and
    /// recomputed after deserialization.
    /// </summary>
    [MemoryPackIgnore]
    [NotMapped]
    public string Title => ProductTexts.GetLocalizedValue(
        CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
        t => t.CountryCode,
        t => t.Name,
        fallbackCountryCode: "RO");

    [MemoryPackIgnore]
    [NotMapped]
    public string Description => ProductTexts.GetLocalizedValue(
        CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
        t => t.CountryCode,
        t => t.Description,
        fallbackCountryCode: "RO");

    [MemoryPackIgnore]
    [NotMapped]
    public byte[]? ImageBytes { get; set; }

    [NotMapped]
    public string ImageUrl { get; set; } = string.Empty;

    [NotMapped]
    public List<string> ImageIds { get; set; } = [];

    /// <summary>
    /// Each category is ranked by the OrderIndex of its link row for this product, and a category
    /// with no link sorts last via int.MaxValue. For example, links with indexes 2 and 0 plus one
    /// unlinked category give the order 0, 2, then unlinked. The result is null when
    /// OptionCategories is null.
    /// </summary>
    [NotMapped]
    public IEnumerable<OptionCategory>? OrderedOptionCategories
        => OptionCategories?.OrderBy(o => ProductOptionCategories
            .FirstOrDefault(poc => poc.OptionCategoryId == o.Id && poc.ProductId == Id)?.OrderIndex ?? int.MaxValue);

    /// <summary>
    /// Passes cultureName unchanged, whereas Title passes only the two-letter language name of the
    /// current culture.
    /// </summary>
    public string GetLocalizedTitle(string cultureName)
        => ProductTexts.GetLocalizedValue(
            cultureName,
            t => t.CountryCode,
            t => t.Name,
            fallbackCountryCode: "RO");

    public string GetLocalizedDescription(string cultureName)
        => ProductTexts.GetLocalizedValue(
            cultureName,
            t => t.CountryCode,
            t => t.Description,
            fallbackCountryCode: "RO");
}
