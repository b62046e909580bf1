/*
 * Contract for reading articles and updating their nutrition, ingredient and allergen data. The
 * per-article update and remove methods address an article by a decimal id plus a short pct_lcr
 * and report success as a bool.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IArticleService
{
    Task<List<NutritionInfoMetric>> GetAllNutritionalMetricsAsync();
    Task<List<ArticleView>> GetAllMappedArticlesAsync();
    Task<bool> UpdateArticleIngredients(decimal id, short pct_lcr, List<ArticleIngredients> ingredients);
    /// <summary>
    /// Nutritional values are passed as strings keyed by string. Allergens, on the next line, use a
    /// ContainAllergen value for each key instead.
    /// </summary>
    Task<bool> UpdateArticleNutritionalInformation(decimal id, short pct_lcr, Dictionary<string, string> nutritionalValues);
    Task<bool> UpdateArticleAllergens(decimal id, short pct_lcr, Dictionary<string, ContainAllergen> allergenValues);
    Task<bool> RemoveAllArticleNutritionalInformation(decimal id, short pct_lcr);
    Task UpdateArticleForProducts(ArticleView article);
    Task<List<ProductNutritionInfoMetric>> GetNutritionalValues(decimal id);
    Task<List<ArticleView>> GetArticlesByManagementAsync(decimal managementId, short managementWorkplaceId);
    Task UpdateArticleCacheAsync(ArticleView article);
    Task<List<Option>> GetMappedOptionsByArticleIdAsync(decimal id, short pct_lcr);
    Task<bool> ClearCachedArticlesAsync();
}
