/*
 * Maps a row of retail.OptionsGroup pairing an option and a product under a group, each identified
 * by a decimal id plus a short workplace id.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models {
    [Table("OptionsGroup", Schema = "retail")]
    [MemoryPackable(GenerateType.Object)]
    public partial class OptionsGroup {
        public decimal GroupId { get; set; }
        public decimal OptionId { get; set; }
        public short OptionWorkplaceId { get; set; }
        public decimal ProductId { get; set; }
        public short ProductWorkplaceId { get; set; }
        /// <summary>
        /// Nullable, so a row may have no option category.
        /// </summary>
        public decimal? OptionCategoryId { get; set; }
    }
}
