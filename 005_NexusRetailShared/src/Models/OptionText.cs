/*
 * Maps a row of the retail.OptionText table, whose decimal Id the database generates, holding a
 * country code, name and description for an option; MemoryPack can also serialize it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models {
    [Table("OptionText", Schema = "retail")]
    [MemoryPackable(GenerateType.Object)]
    public partial class OptionText {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal Id { get; set; }
        public decimal OptionId { get; set; }
        public short OptionWorkplaceId { get; set; }
        /// <summary>
        /// Each text column has a 50-character limit, checked by validation and used for schema
        /// generation.
        /// </summary>
        [StringLength(50)]
        public string CountryCode { get; set; }
        [StringLength(50)]
        public string Name { get; set; }
        [StringLength(50)]
        public string Description { get; set; }
    }
}
