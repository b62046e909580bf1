/*
 * Binds a JSON object of registration details to properties through System.Text.Json, with each
 * property tied to a fixed JSON key that differs from its C# name, and keeps the class
 * MemoryPack-serializable.
 */
using System.Text.Json.Serialization;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class GeneralData
{
    /// <summary>
    /// Typed as int, so by default the cui value must be a JSON number within Int32 range or
    /// deserialization throws.
    /// </summary>
    [JsonPropertyName("cui")]
    public int UniqueIdentificationCode { get; set; }

    /// <summary>
    /// This and the other date fields are kept as raw strings, so deserialization does no date
    /// parsing or validation.
    /// </summary>
    [JsonPropertyName("data")]
    public string Date { get; set; }

    [JsonPropertyName("denumire")]
    public string Name { get; set; }

    [JsonPropertyName("adresa")]
    public string Address { get; set; }

    [JsonPropertyName("nrRegCom")]
    public string TradeRegisterNumber { get; set; }

    [JsonPropertyName("telefon")]
    public string Phone { get; set; }

    [JsonPropertyName("fax")]
    public string Fax { get; set; }

    [JsonPropertyName("codPostal")]
    public string PostalCode { get; set; }

    [JsonPropertyName("act")]
    public string Act { get; set; }

    [JsonPropertyName("stare_inregistrare")]
    public string RegistrationStatus { get; set; }

    [JsonPropertyName("data_inregistrare")]
    public string RegistrationDate { get; set; }

    [JsonPropertyName("cod_CAEN")]
    public string CAENCode { get; set; }

    [JsonPropertyName("iban")]
    public string IBAN { get; set; }

    /// <summary>
    /// The only boolean property, so this JSON value must be true or false rather than text.
    /// </summary>
    [JsonPropertyName("statusRO_e_Factura")]
    public bool ROeInvoiceStatus { get; set; }

    [JsonPropertyName("data_inreg_Reg_RO_e_Factura")]
    public string ROeInvoiceRegistrationDate { get; set; }

    [JsonPropertyName("organFiscalCompetent")]
    public string CompetentFiscalAuthority { get; set; }

    [JsonPropertyName("forma_de_proprietate")]
    public string OwnershipForm { get; set; }

    [JsonPropertyName("forma_organizare")]
    public string OrganizationForm { get; set; }

    [JsonPropertyName("forma_juridica")]
    public string NaturalPersonForm { get; set; }
}
