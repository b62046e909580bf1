/*
 * Declares an asynchronous product contract that returns ValueTask results. Besides product
 * create, read, update, delete and ordering, it hands out related option-category and image
 * services, sorts articles into mapped and not-mapped sets, reads bundle components and clears
 * cached products. Several names match the gRPC IProductService declared below, but the shapes
 * differ. Here the id to read is nullable, update and delete take no workplace id, and bundle
 * components come back as helper lists rather than tuples.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces
{
    public interface IProductService
    {
        IOptionCategoryService GetOptionCategoryService();
        IImageService GetImageService();
        ValueTask<Product> GetProductAsync(decimal? id);
        ValueTask<string> GetProductTitleAsync(decimal? id, string languageCode);
        ValueTask<List<Product>> GetAllProductsAsync();
        /// <summary>
        /// comboOptionArticles defaults to null, so a product without combo articles can be created
        /// by passing only the product.
        /// </summary>
        ValueTask<Product> CreateProductAsync(Product product, List<ComboOptionsArticle> comboOptionArticles = null);
        ValueTask<Product> UpdateProductAsync(Product product);
        /// <summary>
        /// Dictionary keys are unique, so each product id can carry only one int value per call.
        /// </summary>
        ValueTask<bool> UpdateProductOrderAsync(Dictionary<decimal, int > productOrder);
        ValueTask<bool> DeleteProductAsync(decimal productId);
        Task ClearCachedProductsAsync(List<decimal> productIds, ManagementView management = null);
        ValueTask<List<NotMappedArticleView>> GetAllNotMappedArticlesAsync(bool isBundleProduct = false);
        ValueTask<List<NotMappedArticleView>> GetAllBundleNotMappedArticlesAsync(List<NotMappedArticleView> notMappedArticles);
        ValueTask<Dictionary<decimal, List<BundleArticleComponentHelper>>> GetBundleProductComponentsAsync(decimal articleId);
        ValueTask<List<ArticleView>> GetAllMappedArticlesAsync();
        ValueTask<BundleArticleComponent> GetBundleArticleComponent(decimal baseArticleId, decimal componentArticleId);
        ValueTask<bool> UpdateProductOptionCategoryOrderAsync(Dictionary<decimal, int> optionCategoryOrder, decimal productId);

        ValueTask<bool> CheckListPricesAsync(short productWorkplaceId, decimal productId, decimal managementId, short managementWorkplaceId);

        ValueTask<List<ArticleView>> GetArticlesForProductId(decimal productId, ManagementView management);

        ValueTask<bool> IsOptionCategoryUsedInProductsAsync(decimal optionCategoryId);

        ValueTask<bool> ToggleProductAvailabilityAsync(decimal productId, bool isAvailable);

        ValueTask<bool> DeactivateAllProductsAsync();
    }
}
