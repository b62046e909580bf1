/*
 * Contract for option categories: create, read, update and delete, plus ordering, option
 * membership, bulk deactivation and cache clearing. It also exposes an IOptionService through
 * GetOptionService.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IOptionCategoryService
{
    IOptionService GetOptionService();
    ValueTask<OptionCategory> CreateOptionCategoryAsync(OptionCategory optionCategory);
    ValueTask<OptionCategory> GetOptionCategoryAsync(decimal id);
    ValueTask<OptionCategory> UpdateOptionCategoryAsync(OptionCategory optionCategory);
    ValueTask<List<OptionCategory>> GetAllOptionCategoriesAsync(bool isBundle = false);
    /// <summary>
    /// The cache-clearing method on the next line takes the same pair of product id and
    /// classification as this read.
    /// </summary>
    ValueTask<List<OptionCategory>> GetOptionCategoriesByProductAndClassificationAsync(decimal productId, CategoryClassification classification);
    Task<bool> ClearOptionCategoryCacheByProductClassificationAsync(decimal productId, CategoryClassification classification);
    ValueTask<bool> DeleteOptionCategoryAsync(decimal optionCategoryId);
    ValueTask<int> GetMaxOrderIndexAsync();
    ValueTask<bool> RemoveOptionFromOptionCategoryAsync(decimal optionCategoryId, decimal optionId);
    Task ClearCachedOptionCategoriesAsync(List<OptionCategory> optionCategories);
    /// <summary>
    /// Ordering updates take a map from id to index. The option-order variant below also needs the
    /// id of the owning category.
    /// </summary>
    ValueTask<bool> UpdateOptionCategoryOrderAsync(Dictionary<decimal, int> optionCategoryOrder);
    ValueTask<bool> UpdateOptionCategoryOptionOrderAsync(Dictionary<decimal, int> optionOrder, decimal categoryId);
    ValueTask<bool> DeactivateAllOptionCategoriesAsync();
}
