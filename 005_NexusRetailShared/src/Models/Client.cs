/*
 * Client record stored through Entity Framework Core and serializable with MemoryPack, keyed by
 * fiscal code, with a unique short name and a collection of domain entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;
using Microsoft.EntityFrameworkCore;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Index(nameof(ShortName), IsUnique = true)]
public partial class Client
{
	/// <summary>
	/// The database never generates this key, so the caller must set it before insert.
	/// </summary>
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.None)]
	public required int FiscalCode
	{
		get; set;
	}

	[Required]
	[StringLength(100)]
	public required string CompanyName
	{
		get; set;
	}

	[Required]
	[StringLength(50)]
	public required string ShortName
	{
		get; set;
	}

	[StringLength(20)]
	public required string NexusERPVersion
	{
		get; set;
	}

	[StringLength(20)]
	public string? DockerVersion
	{
		// Holds 1.0.0 unless the caller assigns another value.
		get; set;
	} = "1.0.0";

	[StringLength(50)]
	public required string RegistryOfFinanceCode
	{
		get; set;
	}

	[StringLength(50)]
	public required string County
	{
		get; set;
	}

	[StringLength(50)]
	public required string City
	{
		get; set;
	}

	[StringLength(200)]
	public required string Address
	{
		get; set;
	}

	[Required]
	[StringLength(100)]
	public required string Connection
	{
		get; set;
	}

	[Required]
	[StringLength(100)]
	public required string ApiKey
	{
		get; set;
	}

	[StringLength(500)]
	public string? WoltVenueId
	{
		get; set;
	}

	[StringLength(500)]
	public string? GlovoStoreId
	{
		get; set;
	}

	/// <summary>
	/// Starts as an empty collection, so it is never null on a new instance.
	/// </summary>
	public virtual ICollection<ClientDomain> Domains
	{
		get; set;
	} = [];

	/// <summary>
	/// Not mapped to a column, so these entries are not saved with the row.
	/// </summary>
	[NotMapped]
	public Dictionary<string, string> Settings
	{
		get; set;
	} = [];
}
