/*
 * Address read from a JSON payload whose keys differ from the C# names; every field is nullable,
 * so absent keys deserialize to null.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
using System.Text.Json.Serialization;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class FiscalResidenceAddress {
	/// <summary>
	/// The attribute string, not the property name, is the JSON key: renaming the property leaves
	/// the JSON unchanged, while editing the string stops that key from binding.
	/// </summary>
	[JsonPropertyName("ddenumire_Strada")]
	public string? StreetName {
		get;
		set;
	}

	[JsonPropertyName("dnumar_Strada")]
	public string? StreetNumber {
		get;
		set;
	}

	[JsonPropertyName("ddenumire_Localitate")]
	public string? LocalityName {
		get;
		set;
	}

	[JsonPropertyName("dcod_Localitate")]
	public string? LocalityCode {
		get;
		set;
	}

	[JsonPropertyName("ddenumire_Judet")]
	public string? CountyName {
		get;
		set;
	}

	[JsonPropertyName("dcod_Judet")]
	public string? CountyCode {
		get;
		set;
	}

	[JsonPropertyName("dcod_JudetAuto")]
	public string? CountyAutoCode {
		get;
		set;
	}

	[JsonPropertyName("dtara")]
	public string? Country {
		get;
		set;
	}

	[JsonPropertyName("ddetalii_Adresa")]
	public string? AddressDetails {
		get;
		set;
	}

	[JsonPropertyName("dcod_Postal")]
	public string? PostalCode {
		get;
		set;
	}
}
