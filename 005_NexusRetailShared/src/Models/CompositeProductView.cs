/*
 * Maps rows of the kiosk.produse_compuse_view relation to objects that Entity Framework can read
 * and MemoryPack can serialize. Each row links one product, given by ProductWorkplaceId and
 * ProductId, to a composite product, given by CompositeProductWorkplaceId and CompositeProductId,
 * with a quantity, a group and a serving order. The NotMapped properties at the end are not read
 * from the database, so they stay null until other code sets them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[Table("produse_compuse_view", Schema = "kiosk")]
[MemoryPackable]
public partial class CompositeProductView
{
    [Column("pct_lcr")] public short WorkplaceId { get; set; }

    /// <summary>
    /// Identity generation tells Entity Framework that the database assigns Id, so no value for it
    /// is sent on insert.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public decimal Id { get; set; }

    /// <summary>
    /// References are stored as a pair of a short workplace number and a decimal id, and the
    /// composite product and the class follow the same pattern.
    /// </summary>
    [Column("pl_pr")] public short ProductWorkplaceId { get; set; }
    [Column("id_pr")] public decimal ProductId { get; set; }
    [Column("pl_prcom")] public short CompositeProductWorkplaceId { get; set; }
    [Column("id_prcom")] public decimal CompositeProductId { get; set; }
    [Column("cantitate")] public decimal Quantity { get; set; }
    [Column("grup")] public byte Group { get; set; }
    [Column("ordine_servire")] public byte ServingOrder { get; set; }
    [Column("tip")] public char Type { get; set; }

    [Column("descriere")]
    [StringLength(500)]
    public string Description { get; set; }

    [Column("denpr")]
    [StringLength(231)]
    public string ProductName { get; set; }

    [Column("um")]
    [StringLength(8)]
    public string UnitMeasure { get; set; }

    [Column("cod_ext")]
    [StringLength(20)]
    public string ExternalCode { get; set; }

    [Column("pl_clasa")] public short ClassWorkplaceId { get; set; }
    [Column("id_clasa")] public decimal ClassId { get; set; }
    [Column("tva_o")] public decimal ExternalVAT { get; set; }

    [Column("nume_clasa")]
    [StringLength(100)]
    public string ClassName { get; set; }

    [Column("den_tip")]
    [StringLength(15)]
    public string TypeName { get; set; }

    /// <summary>
    /// Unlike Type, this is nullable, so a row may have no nomenclature type.
    /// </summary>
    [Column("tip_nom")] public char? NomenclatureType { get; set; }

    [Column("tip_nomenclator")]
    [StringLength(19)]
    public string NomenclatureTypeName { get; set; }

    [Column("cod_extern_produs")]
    [StringLength(20)]
    public string ExternalProductCode { get; set; }

    [Column("den_produs")]
    [StringLength(231)]
    public string ProductNameExternal { get; set; }

    [Column("locatiecom")]
    [StringLength(10)]
    public string CompositeLocation { get; set; }

    [NotMapped] public ArticleView? Article { get; set; }
    [NotMapped] public List<ArticleView>? ComponentArticles { get; set; }
    [NotMapped] public List<CompositeProductGroup>? CompositeProductGroups { get; set; }
}
