/*
 * Holds one order line as a row of retail.OrderProducts that MemoryPack can also serialize, with
 * its per-language texts and chosen options as child lists. Members marked NotMapped live only in
 * memory and are not stored. Members marked MemoryPackIgnore are left out of the serialized form.
 * IsVoucher and VoucherNumber are NotMapped but not ignored, so they travel through MemoryPack yet
 * never reach the table. Name resolves a display name from the texts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using MemoryPack;
using Nexus.Retail.Shared.Utils;
using Nexus.Retail.Shared.ViewModels;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table("OrderProducts", Schema = "retail")]
public partial class OrderProduct
{
    #region Properties

    /// <summary>
    /// The database assigns this value on insert.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public decimal Id { get; set; }

    public decimal ProductId { get; set; }

    public short ProductWorkplaceId { get; set; }

    public List<OrderProductText> OrderProductTexts { get; set; } = [];

    public decimal Quantity { get; set; }

    public decimal Price { get; set; }

    public decimal Discount { get; set; }

    public decimal OrderId { get; set; }

    public decimal NomenclatureId { get; set; }

    public short NomenclatureWorkplaceId { get; set; }

    public string CodeNomenclature { get; set; } = string.Empty;

    public string UnitMeasure { get; set; } = string.Empty;

    public List<OrderProductOption> OrderProductOptions { get; set; } = [];

    [MemoryPackIgnore]
    [NotMapped]
    public string SpecialMentions { get; set; } = String.Empty;

    [MemoryPackIgnore]
    [NotMapped]
    public bool IsSGRProduct { get; set; }

    [NotMapped]
    public bool IsVoucher { get; set; }

    [NotMapped]
    public string? VoucherNumber { get; set; }

    [MemoryPackIgnore]
    [NotMapped]
    public decimal? SGRTaxValue { get; set; }

    [MemoryPackIgnore]
    [NotMapped]
    public List<BundleProductComponent> Components { get; set; } = [];

    #endregion

    #region Table Mapping

    [MemoryPackIgnore]
    [NotMapped]
    public List<OptionCategoryViewModel> Ingredients { get; set; } = [];

    [MemoryPackIgnore]
    [NotMapped]
    public string Name
    {
        get
        {
            // Looks up by the two-letter code of CultureInfo.CurrentCulture, so a ro-RO culture
            // uses "ro"; the ! only silences the compiler and does not guard against a null at run
            // time.
            return OrderProductTexts.GetLocalizedValue(CultureInfo.CurrentCulture.TwoLetterISOLanguageName, t => t.CountryCode, t => t.Name, "RO")!;
        }
    }

    [NotMapped]
    [MemoryPackIgnore]
    public bool FixedDiscount { get; set; } = false;

    [NotMapped]
    [MemoryPackIgnore]
    public decimal PercentageDiscountValue { get; set; } = 0;

    #endregion
}
