/*
 * A MemoryPack-serializable entity mapped to the retail.BundleArticleComponents table, where each
 * row links a base article to one component article through decimal id and short workplace pairs,
 * with a quantity and a byte group. The helper pairs a component row with a Product for
 * serialization.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models
{
    [MemoryPackable]
    [Table("BundleArticleComponents", Schema = "retail")]

    public partial class BundleArticleComponent
    {
        /// <summary>
        /// The database column is named WorkplaceId, and it is nullable, unlike the other workplace
        /// ids.
        /// </summary>
        [Column("WorkplaceId")]
        public short? ArticleWorkplaceId { get; set; }

        public decimal Id { get; set; }
        public decimal BaseArticleId { get; set; }
        public short BaseArticleWorkplaceId { get; set; }
        public decimal ComponentArticleId { get; set; }
        public short ComponentArticleWorkplaceId { get; set; }
        public decimal Quantity { get; set; }
        public byte Group { get; set; }

        public string CodeNomenclature { get; set; }
        public string Name { get; set; }
    }
    [MemoryPackable]
    public partial class BundleArticleComponentHelper
    {
        public Product Product { get; set; }
        public BundleArticleComponent Component { get; set; }

    }
}
