/*
 * Holds one address lookup row: each property maps to the result column named in its Column
 * attribute, and any of the nullable parts may be missing.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Nexus.Retail.Shared.Models;

public class LocalityData
{
    [Column("adresa")] public string? Address { get; set; }
    [Column("id_localitate")] public decimal? LocalityId { get; set; }
    [Column("judet")] public string? County { get; set; }
    [Column("id_judet")] public decimal? CountyId { get; set; }
    [Column("localitate")] public string? Locality { get; set; }
    /// <summary>
    /// This is the only non-nullable member, so it reads false until it is set.
    /// </summary>
    [Column("exista_loc")] public bool Exists { get; set; }
}
