/*
 * Maps rows of a retail view that link ingredient groups to products and recipes, with no declared
 * key; MemoryPack can serialize it.
 */
using MemoryPack;

using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

[Table("RecipeIngredientGroupView", Schema = "retail")]
[MemoryPackable]
public partial class RecipeIngredientGroupView
{
	public long? Id { get; set; }
	public byte Type { get; set; }
	public string? GroupName { get; set; }
	public decimal? ProductId { get; set; }
	public short? ProductWorkplaceId { get; set; }
	public decimal RecipeId { get; set; }
	public short RecipeWorkplaceId { get; set; }

}
