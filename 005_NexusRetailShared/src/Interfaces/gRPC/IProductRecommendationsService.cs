/*
 * Defines a MagicOnion gRPC contract for product recommendations. For one product it returns
 * frequently-bought-together and semantic matches. Within a management it returns popular products
 * and recommendations from a product list. A bool check reports whether any recommendation data
 * exists.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IProductRecommendationsService : IService<IProductRecommendationsService>
    {
        UnaryResult<List<Product>> GetTopFrequentlyBoughtTogetherAsync(decimal productId, short workplaceId, decimal managementId, short managementWorkplaceId);
        UnaryResult<List<Product>> GetTopSemanticProductsAsync(decimal productId, short workplaceId, decimal managementId, short managementWorkplaceId);
        UnaryResult<List<Product>> GetTop5PopularProductsAsync(decimal managementId, short managementWorkplaceId);
        UnaryResult<List<Product>> GetTop5RecommendationsFromProductListAsync(List<decimal> productIds, decimal managementId, short managementWorkplaceId);

        UnaryResult<bool> HasAnyRecommendationDataAsync();
    }
}
