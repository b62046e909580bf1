/*
 * Maps a kiosk table row holding an ingredient group's name for one country code; MemoryPack can
 * serialize it.
 */
using MemoryPack;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

[Table("texte_grup_ingrediente_reteta", Schema = "kiosk")]
[MemoryPackable]
public partial class RecipeIngredientGroupText
{
	/// <summary>
	/// The database assigns Id on insert, so new objects leave it 0.
	/// </summary>
	[Key]
	[Column("id")]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public decimal Id { get; set; }

	[Column("id_grup")]
	public byte? GroupId { get; set; }

	[Column("denumire")]
	[StringLength(50)]
	public string? Name { get; set; }

	[Column("cod_tara")]
	[StringLength(50)]
	public string? CountryCode { get; set; }

}
