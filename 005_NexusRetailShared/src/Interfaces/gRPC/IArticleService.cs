/*
 * Defines a MagicOnion gRPC contract for articles: reads scoped by management, by product or by
 * mapped state, plain create, update and delete, price-list checks, and upkeep of ingredients,
 * nutrition values and allergens. Several calls identify an article by a decimal id together with
 * a short pct_lcr, while others take the id alone.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IArticleService : IService<IArticleService>
    {
        UnaryResult<List<ArticleView>> GetArticlesByManagementAsync(decimal managementId, short managementWorkplaceId);
        UnaryResult<ArticleView> GetArticleByIdAsync(decimal id, short pct_lcr, string cod_pr);
        UnaryResult<List<ArticleView>> GetArticlesForProductId(decimal managementId, short managementWorkplaceId, decimal productId);
        UnaryResult<bool> CreateArticleAsync(ArticleView article);
        UnaryResult<bool> UpdateArticleAsync(decimal id, ArticleView article);
        UnaryResult<bool> DeleteArticleAsync(decimal id);

        UnaryResult<List<ArticleView>> GetAllMappedArticlesAsync();
        /// <summary>
        /// Both flags have defaults, so a bare call uses forProducts true and forBundles false.
        /// </summary>
        UnaryResult<List<NotMappedArticleView>> GetAllNotMappedArticlesAsync(bool forProducts = true, bool forBundles = false);
        UnaryResult<List<NotMappedArticleView>> GetValidBundleArticlesAsync(List<NotMappedArticleView> notMappedArticles);
        UnaryResult<bool> CheckListPricesAsync(short plPr, decimal idPr, decimal idGest, short plGest);

        UnaryResult<List<NutritionInfoMetric>> GetAllNutritionalMetricsAsync();
        UnaryResult<bool> UpdateArticleIngredients(decimal id, short pct_lcr, List<ArticleIngredients> ingredients);
        /// <summary>
        /// Nutritional values arrive as a string-to-string dictionary, so each key can appear only
        /// once per call.
        /// </summary>
        UnaryResult<bool> UpdateArticleNutritionalInformation(decimal id, short pct_lcr, Dictionary<string, string> nutritionalValues);
        UnaryResult<bool> UpdateArticleAllergens(decimal id, short pct_lcr, Dictionary<string, ContainAllergen> allergenValues);
        UnaryResult<bool> RemoveAllArticleNutritionalInformation(decimal id, short pct_lcr);
        /// <summary>
        /// Each element of the result is a value tuple with the named parts idPr, idGest and
        /// plGest.
        /// </summary>
        UnaryResult<List<(decimal idPr, decimal idGest, short plGest)>> GetAssociatedProductManagementToArticle(decimal id);
        UnaryResult<List<ProductNutritionInfoMetric>> GetNutritionalValues(decimal id);
        UnaryResult<List<Option>> GetMappedOptionsByArticleIdAsync(decimal id, short pct_lcr);
    }
}
