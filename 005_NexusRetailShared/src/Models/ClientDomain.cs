/*
 * Links one domain name and app mode to a client through the client's fiscal code, stored as a
 * foreign key column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Models;
[MemoryPackable]
public partial class ClientDomain
{
	[Key]
	public int Id
	{
		get; set;
	}

	[Required]
	[StringLength(100)]
	public required string Domain
	{
		get; set;
	}

	[Required]
	public AppMode AppMode
	{
		get; set;
	}

	[Required]
	[ForeignKey("Client")]
	public int ClientFiscalCode
	{
		get; set;
	}

	/// <summary>
	/// Left out of MemoryPack output; ClientFiscalCode alone carries the link.
	/// </summary>
	[MemoryPackIgnore]
	public virtual Client? Client
	{
		get; set;
	}
}
