/*
 * Maps the company tables read through AppDbContext, with each key made of a workplace (pct_lcr,
 * short) and a decimal id. Keyed rows declare [PrimaryKey]; the rest are [Keyless] and only
 * queried. ProductSaleWithTime maps no table: GetProductSalesWithTimeAsync projects into it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Nexus.AI.Recommendations.Infrastructure.Data;

// Rows of the company database that the recommendation jobs read.

[Table("bonuri_vanzare")]
[PrimaryKey(nameof(PunctLucruGestiune), nameof(BonId))]
public class BonVanzare
{
    /// <summary>
    /// Only the pair with BonId is unique, and the sales query joins lines on both.
    /// </summary>
    [Column("pct_lcr")] public short PunctLucruGestiune { get; set; }
    [Column("id")] public decimal BonId { get; set; }
    [Column("tip_bon")] public short TipBon { get; set; }
    [Column("id_gest")] public decimal GestId { get; set; }
    [Column("data_ora_emitere")] public DateTime DataOraEmitere { get; set; }
}

/// <summary>
/// No key is declared, so lines are read only; a line points at its receipt by (pct_lcr, id_bon)
/// and at its product by id_pr under the same pct_lcr.
/// </summary>
[Keyless]
[Table("linii_bonuri")]
public class LinieBon
{
    [Column("pct_lcr")] public short PunctLucruGestiune { get; set; }
    [Column("id_bon")] public decimal BonId { get; set; }
    [Column("id_pr")] public decimal ProdusId { get; set; }
}

[Table("produse")]
[PrimaryKey(nameof(PunctLucruGestiune), nameof(ProdusId))]
public class Produs
{
    [Column("pct_lcr")] public short PunctLucruGestiune { get; set; }
    [Column("id")] public decimal ProdusId { get; set; }
    /// <summary>
    /// A newly constructed row starts with an empty name.
    /// </summary>
    [Column("denumire")] public string Denumire { get; set; } = string.Empty;
}

[Table("nomen3")]
[PrimaryKey(nameof(PunctLucru), nameof(Id))]
public class Nomen3
{
    [Column("pct_lcr")] public short PunctLucru { get; set; }
    [Column("id")] public decimal Id { get; set; }
    [Column("denumire")] public string Denumire { get; set; } = string.Empty;
    /// <summary>
    /// Descriere may be null, unlike Denumire.
    /// </summary>
    [Column("descriere")] public string? Descriere { get; set; }
}

[Table("catret")]
[PrimaryKey(nameof(PunctLucru), nameof(Id))]
public class Catret
{
    [Column("pct_lcr")] public short PunctLucru { get; set; }
    [Column("id")] public decimal Id { get; set; }
    [Column("id_pr")] public decimal ProductId { get; set; }
    [Column("id_gest")] public decimal GestId { get; set; }
}

[Keyless]
[Table("catretlin")]
public class CatretLin
{
    [Column("pct_lcr")] public short PunctLucru { get; set; }
    [Column("id_catret")] public decimal RetetaId { get; set; }
    /// <summary>
    /// The ingredient's product has its own workplace, pl_pr, separate from the line's pct_lcr.
    /// </summary>
    [Column("pl_pr")] public short ProductPunctLucru { get; set; }
    [Column("id_pr")] public decimal ProdusId { get; set; }
}

[Keyless]
[Table("lin_fact_clienti_view")]
public class LinFactClienti
{
    /// <summary>
    /// The client and the product are each a workplace-and-id pair.
    /// </summary>
    [Column("pl_cli")] public short PunctLucruClient { get; set; }
    [Column("id_cli")] public decimal ClientId { get; set; }
    [Column("pl_pr")] public short PunctLucruProdus { get; set; }
    [Column("id_pr")] public decimal ProdusId { get; set; }
}

[Keyless]
[Table("clienti_view")]
public class ClientiView
{
    [Column("pct_lcr")] public short PunctLucru { get; set; }
    [Column("id")] public decimal Id { get; set; }
    [Column("id_gest")] public decimal GestId { get; set; }
}

[Keyless]
[Table("metrici_nutri_info_produs", Schema = "kiosk")]
public class KioskMetriciNutriInfoProdus
{
    /// <summary>
    /// One row per article (pl_nomen3, id_nomen3) and nutritional value id_nutri, with its
    /// quantity.
    /// </summary>
    [Column("pl_nomen3")] public short Nomen3PunctLucru { get; set; }
    [Column("id_nomen3")] public decimal Nomen3Id { get; set; }
    [Column("id_nutri")] public decimal NutriId { get; set; }
    [Column("cantitate")] public decimal Cantitate { get; set; }
}

[Table("nutri_info", Schema = "kiosk")]
public class KioskNutriInfo
{
    /// <summary>
    /// Unlike the other tables, a single decimal id is the key here.
    /// </summary>
    [Key, Column("id")] public decimal Id { get; set; }
}

/// <summary>
/// One sold receipt line with its product and the receipt's gest and time.
/// </summary>
public class ProductSaleWithTime
{
    /// <summary>
    /// ProductId with PunctLucru identifies the product; GestId and OrderTime come from the
    /// receipt.
    /// </summary>
    public decimal ProductId { get; set; }
    public short PunctLucru { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal GestId { get; set; }
    public DateTime OrderTime { get; set; }
}
