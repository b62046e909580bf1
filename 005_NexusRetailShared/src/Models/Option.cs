using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Nexus.Retail.Shared.Utils;
using System.Globalization;
using MemoryPack;

namespace Nexus.Retail.Shared.Models
{
    /// <summary>
    /// Opțiunile din categorii
    /// </summary>
    [MemoryPackable]
    [Table("Option", Schema = "retail")]
    public partial class Option
    {
        public Option()
        {
            // The constructor fills both lists so a new option starts with empty text and category
            // lists, but BundleOptionTexts starts as null.
            OptionCategories = new List<OptionCategory>();
            OptionTexts = new List<OptionText>();
        }

        /// <summary>
        /// Id sectiune
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public short WorkplaceId { get; set; }

        /// <summary>
        /// Id optiune
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        [Column(Order = 1)]
        public decimal Id { get; set; }

        /// <summary>
        /// Id sectiune nomenclator
        /// </summary>
        public short? NomenclatureWorkplaceId { get; set; }

        /// <summary>
        /// Id nomenclator
        /// </summary>
        public decimal? NomenclatureId { get; set; }

        /// <summary>
        /// Cod nomenclator
        /// </summary>
        public string? CodeNomenclature { get; set; }

        /// <summary>
        /// Ordine afisare
        /// </summary>
        public int OrderIndex { get; set; }

        /// <summary>
        /// Este activa
        /// </summary>
        public bool IsActive { get; set; } = true;

    /// <summary>
    /// Is available in stop management
    /// </summary>
    public bool IsAvailable { get; set; } = true;

    /// <summary>
    /// Identifier for bundled products
    /// </summary>
    public bool? IsBundledProduct { get; set; } = false;   // 0 or null = simple product, 1 = bundled product

        /// <summary>
        /// Is Archived?
        /// </summary>
        public bool Archived { get; set; }

        /// <summary>
        /// Localizators
        /// </summary>
        public List<OptionText>? OptionTexts { get; set; }

		/// <summary>
		/// Localizators for bundled products
		/// </summary>
		public List<BundleOptionText>? BundleOptionTexts { get; set; }

        /// <summary>
        /// This value is kept out of both the database and MemoryPack, so it is lost after storing
        /// or packing the option.
        /// </summary>
        [NotMapped]
        [MemoryPackIgnore]
        public short RecipePhase { get; set; }

        /// <summary>
        /// Name is recomputed on every read from the current thread culture, for example "ro" or
        /// "en", so the same instance can show different text on different threads.
        /// </summary>
        [NotMapped]
        [MemoryPackIgnore]
        public string Name => GetLocalizedName(CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

        [NotMapped]
        [MemoryPackIgnore]
        public string Description => GetLocalizedDescription(CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

        /// <summary>
        /// The article is not stored in the table but is still packed, so Price follows it across
        /// MemoryPack round trips.
        /// </summary>
        [NotMapped]
        public ArticleView? article { get; set; }

        [NotMapped]
        private decimal? price;

        [NotMapped]
        public decimal? Price
        {
            // Without a linked article, an unset price reads as 0 rather than null; for example, a
            // price set to null with no article gives 0.0. Once an article is linked, its
            // SalePriceWithVAT always wins, and any value assigned through the setter is kept but
            // not returned.
            get => article == null ? price ?? 0.0m : article.SalePriceWithVAT;
            set { price = value; }
        }

        [NotMapped]
        public string? ImageUrl { get; set; }

        [NotMapped]
        public List<string> ImageIds { get; set; } = new();

        [NotMapped]
        public List<OptionCategory> OptionCategories { get; set; } = new();

        /// <summary>
        /// Gets localized name based on culture code
        /// </summary>
        public string GetLocalizedName(string? cultureCode)
        {
	        // If it's a bundled product, use BundleOptionTexts
	        if (IsBundledProduct == true)
	        {
		        // A bundled product takes its name only from BundleOptionTexts, while the
		        // description below still comes from OptionTexts, so a bundle needs entries in
		        // both lists.
		        return BundleOptionTexts.GetLocalizedValue(
			        cultureCode,
			        t => t.CountryCode,
			        t => t.Name);
	        }

	        // Otherwise use OptionTexts
	        return OptionTexts.GetLocalizedValue(
		        cultureCode,
		        t => t.CountryCode,
		        t => t.Name);
        }

        /// <summary>
        /// Gets localized description based on culture code
        /// </summary>
        public string GetLocalizedDescription(string? cultureCode)
        {
            return OptionTexts.GetLocalizedValue(
                cultureCode,
                t => t.CountryCode,
                t => t.Description);
        }
    }
}
