/*
 * A MemoryPack-serializable row of retail.BundleOptionText that holds a localized name for an
 * option, keyed by country code.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models
{
    [Table("BundleOptionText", Schema = "retail")]
    [MemoryPackable]
    public partial class BundleOptionText
    {
        /// <summary>
        /// The database assigns this identity value when a row is inserted.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal Id { get; set; }

        public decimal? OptionId { get; set; }
        public short? OptionWorkplaceId { get; set; }

        /// <summary>
        /// Both strings are limited to 50 characters.
        /// </summary>
        [StringLength(50)]
        public string CountryCode { get; set; }

        [StringLength(50)]
        public string Name { get; set; }
    }
}
