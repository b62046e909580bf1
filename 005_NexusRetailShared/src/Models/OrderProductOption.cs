/*
 * Stores one option chosen for an order line as a row of retail.OrderProductOptions, with its
 * per-language names in OrderProductOptionTexts. By EF naming convention, OrderProductId links the
 * option to its parent line. Discount and IsBundleOption are neither stored nor serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;
using Nexus.Shared;
using Nexus.Retail.Shared.Utils;

namespace Nexus.Retail.Shared.Models;

[Table("OrderProductOptions", Schema = "retail")]
[MemoryPackable]
public partial class OrderProductOption
{
    #region Properties

    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Key]
    public decimal Id { get; set; }

    public decimal OptionId { get; set; }

    public short OptionWorkplaceId { get; set; }

    public decimal Quantity { get; set; }
    
    public decimal Price { get; set; }
    
    public decimal NomenclatureId { get; set; }
    
    public short NomenclatureWorkplaceId { get; set; }

    public string CodeNomenclature { get; set; } = String.Empty;

    /// <summary>
    /// Unlike OrderProduct.Name, the language code comes from the caller, not the current culture;
    /// the ! does not prevent a null return at run time.
    /// </summary>
    public string GetLocalizedName(string cultureCode)
    {
        return OrderProductOptionTexts.GetLocalizedValue(cultureCode, t => t.CountryCode, t => t.Name, "RO")!;
    }

    public List<OrderProductOptionText> OrderProductOptionTexts { get; set; } = [];

    public decimal OrderProductId { get; set; }

    [NotMapped]
    [MemoryPackIgnore]
    public decimal Discount { get; set; }
    
    [NotMapped]
    [MemoryPackIgnore]
    public bool IsBundleOption { get; set; }

    #endregion
}
