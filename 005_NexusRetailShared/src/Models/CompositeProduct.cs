/*
 * Maps the kiosk tables for composite product groups and their per-country name texts, both
 * serializable with MemoryPack. Each CompositeProductGroupText refers to its group through GroupId
 * and the CompositeProductGroup navigation, while the group lists them in GroupTexts.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models
{
    [Table("grup_produs_compus", Schema = "kiosk")]
    [MemoryPackable]
    public partial class CompositeProductGroup
    {
        /// <summary>
        /// The database generates this id on insert, so new rows leave it unset.
        /// </summary>
        [Key]
        [DatabaseGeneratedAttribute(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public decimal Id { get; set; }

        [Column("id_grup")]
        public byte? GroupId { get; set; }

        [Column("id_pr")]
        public decimal? ProductId { get; set; }

        [Column("pl_pr")]
        public short? ProductWorkplaceId { get; set; }

        [Column("denumire")]
        [MaxLength]
        public string Name { get; set; }

        public List<CompositeProductGroupText> GroupTexts { get; set; } = [];

        /// <summary>
        /// CompositeArticles is not stored in the table but is serialized, and starts as an empty
        /// list rather than null.
        /// </summary>
        [NotMapped]
        public List<ArticleView> CompositeArticles { get; set; } = [];
    }

    [Table("texte_grup_produs_compus", Schema = "kiosk")]
    [MemoryPackable]
    public partial class CompositeProductGroupText
    {
        [DatabaseGeneratedAttribute(DatabaseGeneratedOption.Identity)]
        [Key]
        [Column("id")]
        public decimal Id { get; set; }

        [Column("id_grup")]
        public decimal GroupId { get; set; }

        [Column("denumire")]
        [MaxLength]
        public string Name { get; set; }

        [Column("cod_tara")]
        [StringLength(50)]
        public string CountryCode { get; set; }

        public CompositeProductGroup CompositeProductGroup { get; set; }
    }
}
