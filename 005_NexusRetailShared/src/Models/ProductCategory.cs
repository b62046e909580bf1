/*
 * Defines the retail product-category entities, mapped to tables in the retail schema and
 * serializable with MemoryPack: a category keyed by workplace and Id, its per-language text rows,
 * and a join row that places a product in a category at a given position. Category display text is
 * not stored on the category; it is looked up in the text rows through GetLocalizedValue each time
 * it is read, with "RO" as the fallback country code.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using MemoryPack;
using Nexus.Retail.Shared.Utils;

namespace Nexus.Retail.Shared.Models
{
    #region ProductCategory Model

    [MemoryPackable]
    [Table("ProductCategory", Schema = "retail")]
    public partial class ProductCategory
    {
        [Key]
        [Column(Order = 0)]
        public short WorkplaceId { get; set; }

        /// <summary>
        /// Id is database-generated and forms a composite key together with WorkplaceId.
        /// </summary>
        [Key]
        [Column(Order = 1)]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal Id { get; set; }

        public int OrderIndex { get; set; }

        public bool IsActive { get; set; } = true;

        public List<ProductCategoryText> ProductCategoryTexts { get; set; }

        public List<ProductCategoryProduct>? ProductCategoryProducts { get; set; } = new();

        public List<Product>? Products { get; set; }

        /// <summary>
        /// Looks up the current UI culture's two-letter language code among the text rows'
        /// CountryCode values. The result is neither mapped nor serialized.
        /// </summary>
        [MemoryPackIgnore]
        [NotMapped]
        public string Name => ProductCategoryTexts.GetLocalizedValue(CultureInfo.CurrentCulture.TwoLetterISOLanguageName, t => t.CountryCode, t => t.Name, fallbackCountryCode: "RO");

        [MemoryPackIgnore]
        [NotMapped]
        public string KioskName => ProductCategoryTexts.GetLocalizedValue(CultureInfo.CurrentCulture.TwoLetterISOLanguageName, t => t.CountryCode, t => t.KioskName, fallbackCountryCode: "RO");

        [MemoryPackIgnore]
        [NotMapped]
        public string Description => ProductCategoryTexts.GetLocalizedValue(CultureInfo.CurrentCulture.TwoLetterISOLanguageName, t => t.CountryCode, t => t.Description, fallbackCountryCode: "RO");

        /// <summary>
        /// Sorts Products by the OrderIndex of the join row matching both product Id and workplace.
        /// A product with no join row gets int.MaxValue and sorts last. For example, rows A→2 and
        /// B→0 with no row for C give B, A, C. The result is null when Products is null.
        /// </summary>
        [NotMapped]
        public IEnumerable<Product>? OrderedProducts =>
            Products?.OrderBy(p => ProductCategoryProducts.FirstOrDefault(pcp => pcp.ProductId == p.Id && pcp.ProductWorkplaceId == p.WorkplaceId)?.OrderIndex ?? int.MaxValue);

        [NotMapped]
        public List<string> ImageIds { get; set; } = new();

        [NotMapped]
        public string ImageUrl { get; set; } = string.Empty;

        /// <summary>
        /// Unlike Name, this takes an explicit culture code. In kiosk mode, only names longer than
        /// 25 characters are swapped for a non-blank KioskName. A 30-character name whose kiosk
        /// name is blank is returned unchanged.
        /// </summary>
        public string GetLocalizedName(string cultureCode, bool isKiosk = false)
        {
            var name = ProductCategoryTexts.GetLocalizedValue(cultureCode, t => t.CountryCode, t => t.Name, "RO");

            if (!isKiosk)
                return name;

            // Use the kiosk name when the name is longer than 25 characters
            if (name != null && name.Length > 25)
            {
                var kioskName = ProductCategoryTexts.GetLocalizedValue(cultureCode, t => t.CountryCode, t => t.KioskName, "RO");
                if (!string.IsNullOrWhiteSpace(kioskName))
                {
                    return kioskName;
                }
            }

            return name;
        }
    }
    #endregion

    #region ProductCategoryProduct Model

    [MemoryPackable]
    [Table("ProductCategoryProduct", Schema = "retail")]
    public partial class ProductCategoryProduct
    {
        /// <summary>
        /// The four-part key combines the product's (Id, workplace) and the category's (Id,
        /// workplace), so each product-category pair has one row.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public decimal ProductId { get; set; }

        [Key]
        [Column(Order = 1)]
        public short ProductWorkplaceId { get; set; }

        [Key]
        [Column(Order = 2)]
        public decimal ProductCategoryId { get; set; }

        [Key]
        [Column(Order = 3)]
        public short ProductCategoryWorkplaceId { get; set; }

        public int OrderIndex { get; set; }

        /// <summary>
        /// Navigations are skipped by MemoryPack, so serialized rows carry only keys and
        /// OrderIndex.
        /// </summary>
        [MemoryPackIgnore]
        public Product? Product { get; set; }

        [MemoryPackIgnore]
        public ProductCategory? ProductCategory { get; set; }
    }
    #endregion

    #region ProductCategoryText Model

    [MemoryPackable]
    [Table("ProductCategoryText", Schema = "retail")]
    public partial class ProductCategoryText
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal Id { get; set; }

        /// <summary>
        /// A nullable pair that points back to the owning category's composite key.
        /// </summary>
        public decimal? ProductCategoryId { get; set; }
        public short? ProductCategoryWorkplaceId { get; set; }

        [StringLength(50)] public string? CountryCode { get; set; }
        [StringLength(50)] public string? Name { get; set; }
        [StringLength(50)] public string? KioskName { get; set; }
        [StringLength(50)] public string? Description { get; set; }
    }
    #endregion
}
