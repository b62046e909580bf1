/*
 * Defines a MagicOnion gRPC contract for products: create, read, update and delete, where create
 * and update may carry combo option articles. It also covers bundle components, product ordering
 * (global, within a category and for a product's option categories), options groups, option
 * category usage, availability, and deactivation of all products.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IProductService : IService<IProductService>
    {
        UnaryResult<List<Product>> GetAllProductsAsync();
        UnaryResult<Product> GetProductByIdAsync(decimal id);
        UnaryResult<Product> CreateProductAsync(Product product, List<ComboOptionsArticle> comboOptionArticle = null);
        UnaryResult<Product> UpdateProductAsync(decimal id, Product product, List<ComboOptionsArticle> comboOptionArticle = null);
        /// <summary>
        /// Bundle components come back under each decimal key as lists of value tuples, each
        /// pairing a Product with a BundleArticleComponent.
        /// </summary>
        UnaryResult<Dictionary<decimal, List<(Product, BundleArticleComponent)>>> GetBundleProductComponentsAsync(decimal id);
        UnaryResult<BundleArticleComponent> GetBundleArticleComponent(decimal baseArticleId, decimal componentArticleId);
        UnaryResult<bool> UpdateProductOrderAsync(Dictionary<decimal, int> productOrder);
        UnaryResult<bool> UpdateProductCategoryProductOrderAsync(Dictionary<decimal, int> productOrder, decimal categoryId);
        UnaryResult<bool> UpdateProductOptionCategoryOrderAsync(Dictionary<decimal, int> optionCategoryOrder, decimal productId);
        /// <summary>
        /// Delete, like the availability toggle, needs the short workplace id as well as the
        /// product id.
        /// </summary>
        UnaryResult<bool> DeleteProductAsync(decimal id, short workplaceId);
        UnaryResult<List<OptionsGroup>> GetAllOptionsGroupsAsync();
        UnaryResult<bool> IsOptionCategoryUsedInProductsAsync(decimal optionCategoryId);
        UnaryResult<bool> ToggleProductAvailabilityAsync(decimal id, short workplaceId, bool isAvailable);

        UnaryResult<bool> DeactivateAllProductsAsync();
    }
}
