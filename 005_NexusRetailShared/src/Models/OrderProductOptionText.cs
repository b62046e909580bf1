/*
 * Stores one language's name for an order product option in retail.OrderProductOptionText, keyed
 * by CountryCode.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[Table("OrderProductOptionText", Schema = "retail")]
[MemoryPackable]
public partial class OrderProductOptionText
{
    #region Properties

    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Key]
    public decimal Id { get; set; }

    /// <summary>
    /// StringLength caps both the EF column length and validation at 50 characters.
    /// </summary>
    [StringLength(50)]
    public string CountryCode { get; set; } = String.Empty;

    [StringLength(50)]
    public string Name { get; set; } = String.Empty;

    public decimal? OrderProductOptionId { get; set; }

    #endregion
}
