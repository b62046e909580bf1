/*
 * Declares an asynchronous contract for links between QR code ids and tables. Links are read by QR
 * Guid, by location or by table details, and written singly or in bulk per location. Single-link
 * reads may return null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IQrCodeTableLinkService
{
    ValueTask<QrCodeTableLink?> GetByQrCodeIdAsync(Guid qrCodeId);
    ValueTask<List<QrCodeTableLink>> GetByLocationIdAsync(decimal locationId);
    ValueTask<QrCodeTableLink?> GetByTableDetailsAsync(decimal locationId, decimal tableId, decimal? tableSalonId, short? tableWorkplaceId);
    ValueTask<bool> UpdateAsync(QrCodeTableLink qrCodeTableLink);
    ValueTask<bool> BulkAddOrUpdateForLocationAsync(decimal locationId, List<QrCodeTableLink> linksToUpsert);
}
