/*
 * Contract for product categories: create, read, update and delete, plus ordering, product
 * membership, cache clearing and bulk deactivation. GetProductService exposes the related
 * IProductService. Every read returns a nullable result.
 */
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IProductCategoryService
{
    IProductService GetProductService();
    ValueTask<ProductCategory> CreateProductCategoryAsync(ProductCategory productCategory);
    ValueTask<ProductCategory?> GetProductCategoryAsync(decimal id);
    ValueTask<ProductCategory?> UpdateProductCategoryAsync(ProductCategory productCategory);
    /// <summary>
    /// filterEmptyCategories defaults to true, so callers that also want empty categories must pass
    /// false.
    /// </summary>
    ValueTask<List<ProductCategory>?> GetAllProductCategoriesAsync(bool filterEmptyCategories = true);
    /// <summary>
    /// Here a product is identified by id plus productWorkplaceId, but
    /// RemoveProductFromCategoryAsync uses the id alone.
    /// </summary>
    ValueTask<List<ProductCategory>?> GetCategoriesByProductIdAsync(decimal productId, short productWorkplaceId);
    ValueTask<bool> DeleteProductCategoryAsync(decimal productCategoryId);
    Task ClearCachedProductCategoriesAsync(List<decimal> productCategoryIds);
    ValueTask<bool> UpdateProductCategoryProductOrderAsync(Dictionary<decimal, int> productOrder, decimal categoryId);
    ValueTask<bool> RemoveProductFromCategoryAsync(decimal categoryId, decimal productId);
    ValueTask<bool> UpdateProductCategoryOrderAsync(Dictionary<decimal, int> productCategoryOrder);
    ValueTask<bool> DeactivateAllProductCategoriesAsync();
}
