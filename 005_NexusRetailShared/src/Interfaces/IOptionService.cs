/*
 * Contract for options: create, read, update and delete, plus ordering, availability, cache
 * clearing and lookups of the categories, groups and articles linked to an option. It exposes an
 * IImageService through GetImageService.
 */
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IOptionService
{
    ValueTask<Option> GetOptionAsync(decimal id);
    /// <summary>
    /// The ManagementView parameter is nullable, so the signature allows creating an option without
    /// one.
    /// </summary>
    ValueTask<Option> CreateOptionAsync(Option option, ManagementView? management);
    ValueTask<Option> UpdateOptionAsync(Option option);
    ValueTask<List<Option>> GetAllOptionsAsync(bool isBundle = false);
    ValueTask<bool> DeleteOptionAsync(decimal optionId);
    ValueTask<List<OptionCategory>> GetOptionCategoriesForOptionAsync(decimal optionId);
    ValueTask<List<OptionsGroup>> GetOptionsGroupsForOptionAsync(decimal optionId);
    Task ClearCachedOptionsAsync(List<decimal> optionIds);
    ValueTask<bool> UpdateOptionOrderAsync(Dictionary<decimal, int> optionOrder);
    ValueTask<List<NotMappedArticleView>> GetAllNotMappedArticlesAsync();
    IImageService GetImageService();
    ValueTask<bool> ToggleOptionAvailabilityAsync(decimal optionId, bool isAvailable);
    ValueTask<ArticleView> GetArticleByIdAsync(decimal id, short pct_lcr);
    /// <summary>
    /// This overload narrows the article lookup with a cod_pr string as well as id and pct_lcr.
    /// </summary>
    ValueTask<ArticleView> GetArticleByIdAsync(decimal id, short pct_lcr, string cod_pr);
    ValueTask<bool> DeactivateAllNonBundleOptionsAsync();
}
