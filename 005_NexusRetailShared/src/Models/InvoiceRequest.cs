/*
 * Maps the AnLuna, Pl_Bon, Id_Bon, Pl_Part, Id_Part and InvoiceDate columns onto properties, with
 * receipt and partner each keyed by a short workplace and a decimal id.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

public class InvoiceRequest
{
    /// <summary>
    /// Kept as text, not as a date.
    /// </summary>
    [Column("AnLuna")]
    public string YearMonth { get; set; }

    [Column("Pl_Bon")]
    public short ReceiptWorkplaceId { get; set; }

    [Column("Id_Bon")]
    public decimal ReceiptId { get; set; }

    [Column("Pl_Part")]
    public short PartnerWorkplaceId { get; set; }

    [Column("Id_Part")]
    public decimal PartnerId { get; set; }

    [Column("InvoiceDate")]
    public DateTime InvoiceDate { get; set; }
}
