/*
 * Models a nutrition fact with its per-country metric rows, both mapped to retail-schema tables
 * and MemoryPack-serializable. Title and Unit have no stored data; each is computed from
 * NutritionalMetrics by GetLocalizedValue. That call receives a culture code, selectors for a
 * metric's CountryCode and for its Name or Unit, and "RO". GetLocalizedTitle and GetLocalizedUnit
 * make the same call with a code the caller passes in.
 */
using MemoryPack;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Utils;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace Nexus.Retail.Shared.Models
{
    [Table("NutritionalInformation", Schema = "retail")]
    [MemoryPackable]
    public partial class NutritionInformation
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        public decimal Id { get; set; }

        [StringLength(50)]
        public string? Name { get; set; }

        /// <summary>
        /// Uses the current thread culture's two-letter ISO language name, such as "ro" or "en", as
        /// the lookup code, and is recomputed on each read.
        /// </summary>
        [NotMapped]
        public string? Title
            => NutritionalMetrics.GetLocalizedValue(
                CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
                t => t.CountryCode,
                t => t.Name,
                "RO");

        [NotMapped]
        public string? Unit
            => NutritionalMetrics.GetLocalizedValue(
                CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
                t => t.CountryCode,
                t => t.Unit,
                "RO");

        public string? GetLocalizedTitle(string cultureCode)
            => NutritionalMetrics.GetLocalizedValue(cultureCode, t => t.CountryCode, t => t.Name, "RO");

        public string? GetLocalizedUnit(string cultureCode)
            => NutritionalMetrics.GetLocalizedValue(cultureCode, t => t.CountryCode, t => t.Unit, "RO");

        /// <summary>
        /// Source list for Title, Unit and the Get methods; starts empty, not null.
        /// </summary>
        public List<NutritionInfoMetric> NutritionalMetrics { get; set; } = [];
    }

    [Table("NutritionInfoMetric", Schema = "retail")]
    [MemoryPackable]
    public partial class NutritionInfoMetric
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        public decimal Id { get; set; }
        public decimal NutritionalInfoId { get; set; }
        [StringLength(50)]
        public string? CountryCode { get; set; }
        [StringLength(50)]
        public string? Name { get; set; }
        [StringLength(50)]
        public string? Unit { get; set; }
        public int OrderIndex { get; set; }
        public NutritionalInfoCategory Category { get; set; }
    }
}
