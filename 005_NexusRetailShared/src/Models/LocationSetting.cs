/*
 * One string setting value per location and key, mapped to retail.LocationSettings and
 * MemoryPack-serializable.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models
{
    [MemoryPackable]
    [Table("LocationSettings", Schema = "retail")]
    public partial class LocationSetting
    {
        /// <summary>
        /// LocationId and SettingKey form a composite key in this Column Order.
        /// </summary>
        [Column(Order = 0)]
        [Key]
        public decimal LocationId { get; set; }
        [Column(Order = 1)]
        [Key]
        public required string SettingKey { get; set; }
        public required string Value { get; set; }
    }
}
