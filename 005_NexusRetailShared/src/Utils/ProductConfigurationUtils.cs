/*
 * Builds independent copies of a product catalogue object graph, and keeps a product's
 * option-category link rows in step with a list of categories. CloneProductCategory calls
 * CloneProduct for each product. CloneProduct calls CloneComboOptionsArticle and
 * CloneOptionCategory, which reach CloneArticleView directly or through CloneOption, so one entry
 * point copies everything below it. The copies create new entity objects and new lists for the
 * collections they walk, but take scalar and identifier values as they are, so a clone keeps its
 * source's Id and WorkplaceId keys. AlignProductOptionCategories works differently: it edits the
 * product it is given instead of copying it.
 */
using Nexus.Retail.Shared.Models;
using System.Collections.Generic;
using System.Linq;

namespace Nexus.Retail.Shared.Utils
{
    /// <summary>
    /// Holds no state; every member only reads its arguments, except AlignProductOptionCategories,
    /// which mutates the product passed to it.
    /// </summary>
    public static class ProductConfigurationUtils
    {
        /// <summary>
        /// When any of the four nested collections is null on the source, the copy gets an empty
        /// list instead, so code using the clone can enumerate them without null checks. ImageBytes
        /// goes through ToArray into a new array, so editing the clone's bytes leaves the source
        /// untouched; a null array stays null.
        /// </summary>
        public static Product CloneProduct(Product originalProduct)
        {
            // ImageIds and ImageUrl are assigned from the source rather than rebuilt, unlike
            // CloneProductCategory, which builds a new ImageIds list. Each ProductText and
            // ProductOptionCategory row is rebuilt field by field and keeps its ProductId and
            // ProductWorkplaceId, which still match the clone because the clone takes the same
            // keys.
            return new Product
            {
                Id = originalProduct.Id,
                WorkplaceId = originalProduct.WorkplaceId,
                ImageIds = originalProduct.ImageIds,
                ImageBytes = originalProduct.ImageBytes?.ToArray(),
                ImageUrl = originalProduct.ImageUrl,
                IsActive = originalProduct.IsActive,
                OrderIndex = originalProduct.OrderIndex,
                ProductType = originalProduct.ProductType,
                EnableIngredients = originalProduct.EnableIngredients,
                ComboOptionItems = originalProduct.ComboOptionItems?
                    .Select(c => CloneComboOptionsArticle(c))
                    .ToList() ?? new List<ComboOptionsArticle>(),

                ProductTexts = originalProduct.ProductTexts?
                    .Select(t => new ProductText
                    {
                        Id = t.Id,
                        CountryCode = t.CountryCode,
                        Name = t.Name,
                        Description = t.Description,
                        ProductId = t.ProductId,
                        ProductWorkplaceId = t.ProductWorkplaceId,
                    })
                    .ToList() ?? new List<ProductText>(),

                OptionCategories = originalProduct.OptionCategories?
                    .Select(o => CloneOptionCategory(o))
                    .ToList() ?? new List<OptionCategory>(),

                ProductOptionCategories = originalProduct.ProductOptionCategories?
                    .Select(poc => new ProductOptionCategory
                    {
                        ProductId = poc.ProductId,
                        ProductWorkplaceId = poc.ProductWorkplaceId,
                        OptionCategoryId = poc.OptionCategoryId,
                        OptionCategoryWorkplaceId = poc.OptionCategoryWorkplaceId,
                        OrderIndex = poc.OrderIndex,
                    })
                    .ToList() ?? new List<ProductOptionCategory>()
            };
        }

        /// <summary>
        /// Creates a deep copy of a ProductCategory including all nested products
        /// </summary>
        public static ProductCategory CloneProductCategory(ProductCategory originalCategory)
        {
            // A null category yields null, so an optional category can be passed straight through.
            if (originalCategory == null)
                return null;

            // ImageIds is copied into a new list, so adding or removing image ids on the clone
            // leaves the source's list unchanged. Text and product-link rows are rebuilt with
            // their original keys, and each product goes through CloneProduct, giving the clone
            // its own product objects; null collections become empty lists.
            return new ProductCategory
            {
                Id = originalCategory.Id,
                WorkplaceId = originalCategory.WorkplaceId,
                OrderIndex = originalCategory.OrderIndex,
                IsActive = originalCategory.IsActive,
                ImageIds = new List<string>(originalCategory.ImageIds),
                ImageUrl = originalCategory.ImageUrl,

                ProductCategoryTexts = originalCategory.ProductCategoryTexts?
                    .Select(t => new ProductCategoryText
                    {
                        Id = t.Id,
                        CountryCode = t.CountryCode,
                        Name = t.Name,
                        KioskName = t.KioskName,
                        Description = t.Description,
                        ProductCategoryId = t.ProductCategoryId,
                        ProductCategoryWorkplaceId = t.ProductCategoryWorkplaceId,
                    })
                    .ToList() ?? new List<ProductCategoryText>(),

                ProductCategoryProducts = originalCategory.ProductCategoryProducts?
                    .Select(pcp => new ProductCategoryProduct
                    {
                        ProductId = pcp.ProductId,
                        ProductWorkplaceId = pcp.ProductWorkplaceId,
                        ProductCategoryId = pcp.ProductCategoryId,
                        ProductCategoryWorkplaceId = pcp.ProductCategoryWorkplaceId,
                        OrderIndex = pcp.OrderIndex,
                    })
                    .ToList() ?? new List<ProductCategoryProduct>(),

                Products = originalCategory.Products?
                    .Select(p => CloneProduct(p))
                    .ToList() ?? new List<Product>()
            };
        }

        public static ComboOptionsArticle CloneComboOptionsArticle(ComboOptionsArticle original)
        {
            // Null in, null out, so a null element inside a product's ComboOptionItems becomes a
            // null element of the cloned list rather than being dropped.
            if (original == null)
                return null;

            // Article goes through CloneArticleView, so the clone owns its own article objects;
            // each OptionsGroup is rebuilt with the same keys, and a null OptionsGroups becomes an
            // empty list.
            return new ComboOptionsArticle
            {
                OptionGroupId = original.OptionGroupId,
                ProductWorkplaceId = original.ProductWorkplaceId,
                ProductId = original.ProductId,
                NomenclatureWorkplaceId = original.NomenclatureWorkplaceId,
                NomenclatureId = original.NomenclatureId,
                Priority = original.Priority,
                CodeNomenclature = original.CodeNomenclature,

                Article = CloneArticleView(original.Article),

                OptionsGroups = original.OptionsGroups?.Select(o => new OptionsGroup
                {
                    GroupId = o.GroupId,
                    OptionId = o.OptionId,
                    OptionCategoryId = o.OptionCategoryId,
                    OptionWorkplaceId = o.OptionWorkplaceId,
                    ProductId = o.ProductId,
                    ProductWorkplaceId = o.ProductWorkplaceId
                })?.ToList() ?? new List<OptionsGroup>(),

                IsDefaultNomenclature = original.IsDefaultNomenclature
            };
        }

        /// <summary>
        /// Unlike the product-level clones, most nested collections here stay null when the
        /// source's collection is null: only NutritionalMetrics and PreparationMethodTexts fall
        /// back to an empty list.
        /// </summary>
        public static ArticleView CloneArticleView(ArticleView original)
        {
            // CloneComboOptionsArticle and CloneOption both pass their article here without
            // checking it first, and a null article comes back as null.
            if (original == null)
                return null;

            // Price, VAT, stock and nutrient values are copied unchanged. ManagementView is
            // assigned from the source rather than rebuilt, so it is not cloned here. Recipe views
            // are rebuilt one by one, but RecipeLineViews, RecipeIngredientGroupView and
            // PreparationMethodTexts only get a new list through ToList; the lists are separate,
            // but the elements in them are not cloned here. A null NutritionalInformation stays
            // null; otherwise it is rebuilt along with its metrics.
            return new ArticleView
            {
                ArticleWorkplaceId = original.ArticleWorkplaceId,
                ArticleId = original.ArticleId,
                ArticleCode = original.ArticleCode,

                ClassWorkplaceId = original.ClassWorkplaceId,
                ClassId = original.ClassId,

                Name = original.Name,
                Description = original.Description,

                InternalVAT = original.InternalVAT,
                ExternalVAT = original.ExternalVAT,

                UnitMeasure = original.UnitMeasure,

                SalePrice = original.SalePrice,
                SalePriceWithVAT = original.SalePriceWithVAT,

                ManagementId = original.ManagementId,
                ManagementWorkplaceId = original.ManagementWorkplaceId,

                IsCompositeProduct = original.IsCompositeProduct,
                NetWeight = original.NetWeight,

                RecipeWorkplaceId = original.RecipeWorkplaceId,
                RecipeId = original.RecipeId,

                ProductId = original.ProductId,
                OptionId = original.OptionId,

                SGRGuaranteeQuantity = original.SGRGuaranteeQuantity,
                SGRValue = original.SGRValue,

                IsBundleProduct = original.IsBundleProduct,
                Stock = original.Stock,

                SellingType = original.SellingType,
                Weighable = original.Weighable,

                EnergyValue = original.EnergyValue,
                Proteins = original.Proteins,
                Fats = original.Fats,
                Carbohydrates = original.Carbohydrates,
                Fibers = original.Fibers,

                Valid = original.Valid,

                ManagementView = original.ManagementView,
                ArticleTexts = original.ArticleTexts?.Select(at => new ArticleText
                {
                    Id = at.Id,
                    NomenclatureId = at.NomenclatureId,
                    NomenclatureWorkplaceId = at.NomenclatureWorkplaceId,
                    CountryCode = at.CountryCode,
                    Name = at.Name,
                    Description = at.Description
                }).ToList(),

                RecipeViews = original.RecipeViews?.Select(rv => new RecipeView
                {
                    WorkplaceId = rv.WorkplaceId,
                    Id = rv.Id,
                    RecipeCode = rv.RecipeCode,
                    DocumentDate = rv.DocumentDate,

                    ProductWorkplaceId = rv.ProductWorkplaceId,
                    ProductId = rv.ProductId,
                    ProductCode = rv.ProductCode,

                    ManagementWorkplaceId = rv.ManagementWorkplaceId,
                    ManagementId = rv.ManagementId,

                    Price = rv.Price,
                    Quantity = rv.Quantity,
                    IsValid = rv.IsValid,
                    IsActive = rv.IsActive,
                    IsCanceled = rv.IsCanceled,
                    Allergens = rv.Allergens,
                    Priority = rv.Priority,
                    UnitMeasure = rv.UnitMeasure,
                    GroupWorkplaceId = rv.GroupWorkplaceId,
                    GroupId = rv.GroupId,
                    RecipeName = rv.RecipeName,

                    RecipeLineViews = rv.RecipeLineViews?.ToList(),
                    RecipeIngredientGroupView = rv.RecipeIngredientGroupView?.ToList()
                }).ToList(),

                NutritionalValues = original.NutritionalValues?.Select(nv => new ProductNutritionInfoMetric
                {
                    Id = nv.Id,
                    NutritionalInfoId = nv.NutritionalInfoId,
                    NomenclatureId = nv.NomenclatureId,
                    Quantity = nv.Quantity,
                    NomenclatureWorkplaceId = nv.NomenclatureWorkplaceId,
                    ContainsAllergen = nv.ContainsAllergen,
                    MayContainAllergen = nv.MayContainAllergen,

                    NutritionalInformation = nv.NutritionalInformation == null ? null : new NutritionInformation
                    {
                        Id = nv.NutritionalInformation.Id,
                        Name = nv.NutritionalInformation.Name,
                        NutritionalMetrics = nv.NutritionalInformation.NutritionalMetrics?.Select(nm => new NutritionInfoMetric
                        {
                            Id = nm.Id,
                            NutritionalInfoId = nm.NutritionalInfoId,
                            CountryCode = nm.CountryCode,
                            Name = nm.Name,
                            Unit = nm.Unit,
                            OrderIndex = nm.OrderIndex,
                            Category = nm.Category
                        }).ToList() ?? new List<NutritionInfoMetric>()
                    }
                }).ToList(),

                ArticleIngredients = original.ArticleIngredients?.Select(ai => new ArticleIngredients
                {
                    Id = ai.Id,
                    ArticleId = ai.ArticleId,
                    ArticleWorkplaceId = ai.ArticleWorkplaceId,
                    CountryCode = ai.CountryCode,
                    Name = ai.Name
                }).ToList(),

                PreparationMethods = original.PreparationMethods?.Select(pm => new PreparationMethod
                {
                    Id = pm.Id,
                    WorkplaceId = pm.WorkplaceId,
                    Name = pm.Name,
                    IsChecked = pm.IsChecked,
                    NomenclatureId = pm.NomenclatureId,
                    NomenclatureWorkplaceId = pm.NomenclatureWorkplaceId,
                    ClassId = pm.ClassId,
                    ClassWorkplaceId = pm.ClassWorkplaceId,
                    PreparationMethodTexts = pm.PreparationMethodTexts?.ToList() ?? new List<PreparationMethodText>()
                }).ToList()
            };
        }

        /// <summary>
        /// Copies an option category with its texts, its options through CloneOption, and its
        /// category-option link rows. Texts and link rows fall back to an empty list when null,
        /// while Options stays null if the source's Options is null.
        /// </summary>
        public static OptionCategory CloneOptionCategory(OptionCategory o)
        {
            // A null category comes back as null, and CloneProduct keeps it as a null entry in its
            // OptionCategories list.
            if (o == null)
                return null;

            return new OptionCategory
            {
                Id = o.Id,
                Classification = o.Classification,
                MinOptions = o.MinOptions,
                MaxOptions = o.MaxOptions,
                IsActive = o.IsActive,
                Type = o.Type,
                WorkplaceId = o.WorkplaceId,
                OrderIndex = o.OrderIndex,
                Archived = o.Archived,
                BundleGroup = o.BundleGroup,

                OptionCategoryTexts = o.OptionCategoryTexts?
                    .Select(oct => new OptionCategoryText
                    {
                        Id = oct.Id,
                        CountryCode = oct.CountryCode,
                        Name = oct.Name,
                        Description = oct.Description,
                        CategoryId = oct.CategoryId,
                        CategoryWorkplaceId = oct.CategoryWorkplaceId
                    })
                    .ToList() ?? new List<OptionCategoryText>(),

                Options = o.Options?
                    .Select(op => CloneOption(op))
                    .ToList(),

                OptionCategoryOptions = o.OptionCategoryOptions?
                    .Select(oco => new OptionCategoryOption
                    {
                        OptionId = oco.OptionId,
                        OptionWorkplaceId = oco.OptionWorkplaceId,
                        CategoryId = oco.CategoryId,
                        CategoryWorkplaceId = oco.CategoryWorkplaceId,
                        OrderIndex = oco.OrderIndex
                    })
                    .ToList() ?? new List<OptionCategoryOption>()
            };
        }

        public static Option CloneOption(Option op)
        {
            if (op == null)
                return null;

            // Both text lists become empty lists when the source's list is null; ImageIds is
            // assigned from the source rather than rebuilt.
            var option = new Option
            {
                Id = op.Id,
                WorkplaceId = op.WorkplaceId,
                NomenclatureId = op.NomenclatureId,
                NomenclatureWorkplaceId = op.NomenclatureWorkplaceId,
                ImageIds = op.ImageIds,
                ImageUrl = op.ImageUrl,
                IsActive = op.IsActive,
                IsBundledProduct = op.IsBundledProduct,

                OptionTexts = op.OptionTexts?
                    .Select(ot => new OptionText
                    {
                        Id = ot.Id,
                        CountryCode = ot.CountryCode,
                        Name = ot.Name,
                        Description = ot.Description,
                        OptionId = ot.OptionId,
                        OptionWorkplaceId = ot.OptionWorkplaceId
                    })
                    .ToList() ?? new List<OptionText>(),

                BundleOptionTexts = op.BundleOptionTexts?
                    .Select(ot => new BundleOptionText
                    {
                        Id = ot.Id,
                        Name = ot.Name,
                        OptionId = ot.OptionId,
                        OptionWorkplaceId = ot.OptionWorkplaceId,
                        CountryCode = ot.CountryCode,
                    })
                    .ToList() ?? new List<BundleOptionText>()
            };

            option.OrderIndex = op.OrderIndex;
            option.CodeNomenclature = op.CodeNomenclature;
            option.Price = op.Price;
            // The lower-case article member is cloned deeply, so changes to the copy's article do
            // not reach the source option's article.
            option.article = CloneArticleView(op.article);
            return option;
        }
        /// <summary>
        /// Aligns the ProductOptionCategories collection to match the provided OptionCategories.
        /// Updates existing entries with latest indices and IDs, adds missing entries, and removes invalid ones.
        /// </summary>
        public static void AlignProductOptionCategories(
            Product product, IEnumerable<OptionCategory> categories)
        {
            // A null product is ignored and nothing is created.
            if (product == null) return;
            // Creates the link list before any other check, so after this call the product's list
            // is not null, even when categories is null and the method stops at the next line.
            product.ProductOptionCategories ??= new List<ProductOptionCategory>();

            // With no category list, existing link rows stay exactly as they were: they are
            // neither reordered nor pruned.
            if (categories == null) return;

            // Null categories and those with Id 0 or below are dropped before numbering, so they
            // get no link row and use no OrderIndex. Example: [Id 5, null, Id 0, Id 9] gives valid
            // [5, 9] with indices 0 and 1.
            var validCategories = categories
                .Where(c => c != null && c.Id > 0)
                .ToList();

            // index is the position within validCategories and becomes the OrderIndex of the
            // matching link row.
            int index = 0;
            foreach (var category in validCategories)
            {
                // Matches on OptionCategoryId only; the workplace ids take no part in the match.
                // If the list holds two rows with the same OptionCategoryId, only the first is
                // updated, and the other survives the later prune because its id is valid.
                var existing = product.ProductOptionCategories
                    .FirstOrDefault(poc => poc.OptionCategoryId == category.Id);

                // An existing row keeps its object identity but takes the new position, and its
                // workplace and product keys are rewritten from the category and product, so a row
                // copied from elsewhere is re-pointed at this product.
                if (existing != null)
                {
                    existing.OrderIndex = index;
                    existing.OptionCategoryWorkplaceId = category.WorkplaceId;
                    existing.ProductId = product.Id;
                    existing.ProductWorkplaceId = product.WorkplaceId;
                }
                else
                {
                    // Rows are appended, not inserted, so list order can differ from OrderIndex
                    // order. Example: existing rows [9, 3] with valid [5, 9] end as row 9 with
                    // OrderIndex 1, then row 5 with OrderIndex 0, once row 3 is pruned.
                    product.ProductOptionCategories.Add(new ProductOptionCategory
                    {
                        OptionCategoryId = category.Id,
                        OptionCategoryWorkplaceId = category.WorkplaceId,
                        ProductId = product.Id,
                        ProductWorkplaceId = product.WorkplaceId,
                        OrderIndex = index
                    });
                }

                // index advances for every valid category, repeats included: if category 5 appears
                // twice, the second pass finds the row added by the first and overwrites its
                // OrderIndex with 1, leaving index 0 unused.
                index++;
            }

            // An empty list here can only mean validCategories was empty and the product had no
            // rows, so there is nothing to prune.
            if (product.ProductOptionCategories.Count == 0) return;

            // When validCategories is empty but the product had rows, this set is empty and the
            // RemoveAll below clears every row.
            var validCategoryIds = validCategories.Select(c => c.Id).ToHashSet();
            // Drops rows whose category is not in the valid list. Rows added or updated in the
            // loop always survive, because their ids come from the same categories that fill this
            // set.
            product.ProductOptionCategories.RemoveAll(poc => !validCategoryIds.Contains(poc.OptionCategoryId));
        }
    }
}
