/*
 * Defines a MagicOnion gRPC contract for option categories. It offers reads optionally limited to
 * bundles, create, update and delete (delete also takes a short workplace id), ordering of
 * categories and of the options inside one category, lookups by option or by product and
 * classification, removal of an option, and a call that deactivates all categories.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IOptionCategoryService : IService<IOptionCategoryService>
    {
        UnaryResult<List<OptionCategory>> GetAllOptionCategoriesAsync(bool isBundle = false);
        UnaryResult<OptionCategory> GetOptionCategoryAsync(decimal id);
        UnaryResult<OptionCategory> CreateOptionCategoryAsync(OptionCategory OptionCategory);
        UnaryResult<OptionCategory> UpdateOptionCategoryAsync(decimal id, OptionCategory OptionCategory);
        UnaryResult<bool> DeleteOptionCategoryAsync(decimal id, short workplaceId);
        /// <summary>
        /// The order dictionary holds one int per decimal id, since dictionary keys are unique.
        /// </summary>
        UnaryResult<bool> UpdateOptionCategoryOrderAsync(Dictionary<decimal, int> optionCategoryOrder);
        UnaryResult<bool> UpdateOptionCategoryOptionOrderAsync(Dictionary<decimal, int> optionOrder, decimal categoryId);
        UnaryResult<List<OptionCategory>> GetOptionCategoriesByOptionId(decimal optionId);
        UnaryResult<List<OptionCategory>> GetOptionCategoriesByProductAndClassificationAsync(decimal productId, CategoryClassification classification);
        UnaryResult<bool> RemoveOptionFromOptionCategoryAsync(decimal optionCategoryId, decimal optionId);

        UnaryResult<bool> DeactivateAllOptionCategoriesAsync();
    }
}
