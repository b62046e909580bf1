/*
 * Maps a row of the retail.ComboOptionsArticle table, which links a product to a nomenclature
 * entry, and is serializable with MemoryPack. Its four key columns form one composite key in the
 * listed Column order, so a row is identified only by all four together.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;
using Nexus.Retail.Shared;

namespace Nexus.Retail.Shared.Models
{
    [Table("ComboOptionsArticle", Schema = "retail")]
    [MemoryPackable]
    public partial class ComboOptionsArticle
    {
        public decimal? OptionGroupId { get; set; }
        [Key, Column(Order = 0)]
        public short ProductWorkplaceId
        {
            get; set;
        }

        [Key, Column(Order = 1)]
        public decimal ProductId
        {
            get; set;
        }
        [Key, Column(Order = 2)]
        public short NomenclatureWorkplaceId
        {
            get; set;
        }

        [Key, Column(Order = 3)]
        public decimal NomenclatureId
        {
            get; set;
        }
        public decimal? Priority
        {
            get; set;
        }
        [StringLength(50)]
        public string CodeNomenclature {  get; set; }
        public ArticleView Article
        {
            get; set;
        }
        public bool IsDefaultNomenclature
        {
            get; set;
        }
        /// <summary>
        /// ItemPrice and OptionsGroups are not stored in the table but are still serialized by
        /// MemoryPack, so values set at runtime travel with the object.
        /// </summary>
        [NotMapped]
        public decimal ItemPrice { get; set; }
        [NotMapped]
        public List<OptionsGroup> OptionsGroups { get; set; }
        /// <summary>
        /// OrderIndex is neither stored nor serialized.
        /// </summary>
        [NotMapped]
        [MemoryPackIgnore]
        public int OrderIndex { get; set; }
    }
}
