/*
 * Defines a MagicOnion gRPC contract for options. Create and update return the Option, while
 * delete and availability toggling take a short workplace id. It also covers reverse lookups of
 * the categories and groups that hold an option, reordering, and deactivation of non-bundle
 * options.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IOptionService : IService<IOptionService>
    {
        UnaryResult<List<Option>> GetAllOptionsAsync(bool isBundle = false);
        UnaryResult<Option> GetOptionAsync(decimal id);
        UnaryResult<Option> CreateOptionAsync(Option Option);
        UnaryResult<Option> UpdateOptionAsync(Option Option);
        UnaryResult<bool> DeleteOptionAsync(decimal id, short workplaceId);
        UnaryResult<List<OptionCategory>> GetOptionCategoriesForOptionAsync(decimal optionId, short workplaceId);
        UnaryResult<bool> UpdateOptionOrderAsync(Dictionary<decimal, int> optionOrder);
        UnaryResult<List<OptionsGroup>> GetOptionsGroupsForOptionAsync(decimal optionId);
        UnaryResult<bool> ToggleOptionAvailabilityAsync(decimal id, short workplaceId, bool isAvailable);

        UnaryResult<bool> DeactivateAllNonBundleOptionsAsync();
    }
}
