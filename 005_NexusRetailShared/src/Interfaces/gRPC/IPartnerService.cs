/*
 * Defines a MagicOnion gRPC contract for partners, looked up by tax id, email, id with workplace,
 * card code or search term. It also covers creation, invoice creation and emailing from JSON
 * strings, and a CIF check that returns a three-part tuple.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IPartnerService : IService<IPartnerService>
    {
        UnaryResult<PartnerView?> GetPartnerByTaxIdNumberAsync(string taxIdNumber);
        UnaryResult<PartnerView?> GetNaturalPartnerAsync(string email);
        UnaryResult<PartnerView> CreatePartnerAsync(PartnerView partner);
        /// <summary>
        /// Invoice creation returns an int paired with a nullable string.
        /// </summary>
        UnaryResult<(int, string?)> CreateInvoiceAsync(string jsonData);
        UnaryResult<bool> SendInvoiceByEmailAsync(string jsonData);
        UnaryResult<PartnerView?> GetPartnerByIdAsync(decimal id, short workplaceId);
        UnaryResult<PartnerView?> GetPartnerByCardCodeAsync(string code);
        UnaryResult<(InvoiceCheckResponse Response, InvoiceInformation? Information,AnafResponse? RawResponse)> VerifyCifAnaf(string cif);
        UnaryResult<List<PartnerView>> SearchPartnersAsync(string term, int maxResults = 50);
    }
}
