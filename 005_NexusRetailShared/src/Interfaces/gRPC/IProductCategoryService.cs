/*
 * Defines a MagicOnion gRPC contract for product categories: listings of objects or of ids, and
 * reads by id, by product or by id list. Create and update return the category, and delete takes a
 * short workplace id. It also covers removing a product, reordering, and deactivating all
 * categories.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IProductCategoryService : IService<IProductCategoryService>
    {
        UnaryResult<List<ProductCategory>> GetAllProductCategoriesAsync();
        UnaryResult<List<decimal>> GetAllProductCategoryIdsAsync();
        UnaryResult<ProductCategory> GetProductCategoryByIdAsync(decimal id);
        UnaryResult<ProductCategory> CreateProductCategoryAsync(ProductCategory ProductCategory);
        UnaryResult<ProductCategory> UpdateProductCategoryAsync(decimal id, ProductCategory ProductCategory);
        UnaryResult<bool> DeleteProductCategoryAsync(decimal id, short workplaceId);
        UnaryResult<List<ProductCategory>> GetCategoriesByProductIdAsync(decimal productId, short productWorkplaceId);
        UnaryResult<bool> RemoveProductFromProductCategoryAsync(decimal categoryId, decimal productId);
        UnaryResult<List<ProductCategory>> GetProductCategoriesByIdsAsync(List<decimal> ids);
        /// <summary>
        /// Dictionary keys are unique, so each category id carries one int value per call.
        /// </summary>
        UnaryResult<bool> UpdateProductCategoryOrderAsync(Dictionary<decimal, int> productCategoryOrder);

        UnaryResult<bool> DeactivateAllProductCategoriesAsync();
    }
}
