/*
 * Holds the invoice details gathered for a client as a MemoryPack-serializable object whose
 * parameterless constructor gives every property a defined starting value.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class InvoiceInformation
{
    /// <summary>
    /// Legal status of the client (True - Natural Person | False - Juridical Person)
    /// </summary>
    public bool LegalStatus { get; set; }

    public string TaxIDNumber { get; set; }
    public string Email { get; set; }
    public string Name { get; set; }
    public string County { get; set; }
    public string CountyCode { get; set; }
    public string Locality { get; set; }
    public decimal LocalityId { get; set; }
    public string Address { get; set; }
    public bool HasCompletedForm { get; set; }
    public bool IsCardScanned { get; set; }
    public bool RequestedOnEmail { get; set; }

    /// <summary>
    /// Every one of the twelve properties is assigned here, so a new instance has no null strings,
    /// LegalStatus true meaning natural person, LocalityId zero and all three flags false.
    /// </summary>
    public InvoiceInformation()
    {
        LegalStatus = true;
        TaxIDNumber = string.Empty;
        Email = string.Empty;
        Name = string.Empty;
        County = string.Empty;
        Address = string.Empty;
        CountyCode = string.Empty;
        Locality = string.Empty;
        LocalityId = decimal.Zero;
        HasCompletedForm = false;
        IsCardScanned = false;
        RequestedOnEmail = false;
    }
}
