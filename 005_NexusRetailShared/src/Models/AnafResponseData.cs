/*
 * Holds one element of the found list in AnafResponse; either nested section stays null when its
 * JSON key is missing.
 */
using MemoryPack;
using System.Text.Json.Serialization;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class AnafResponseData
{
    [JsonPropertyName("date_generale")]
    public GeneralData? GeneralData { get; set; }

    [JsonPropertyName("adresa_domiciliu_fiscal")]
    public FiscalResidenceAddress? FiscalResidenceAddress { get; set; }
}
