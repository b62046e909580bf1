/*
 * Declares a MagicOnion unary contract for finding QR code to table links by QR code id, by
 * location or by table details, and for single or bulk per-location updates.
 */
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IQrCodeTableLinkService : IService<IQrCodeTableLinkService>
{
    UnaryResult<QrCodeTableLink?> GetByQrCodeIdAsync(Guid qrCodeId);
    UnaryResult<List<QrCodeTableLink>> GetByLocationIdAsync(decimal locationId);
    /// <summary>
    /// Salon id and workplace id are nullable, so callers may pass null for either.
    /// </summary>
    UnaryResult<QrCodeTableLink?> GetByTableDetailsAsync(decimal locationId, decimal tableId, decimal? tableSalonId, short? tableWorkplaceId);
    UnaryResult<bool> UpdateAsync(QrCodeTableLink qrCodeTableLink);
    UnaryResult<bool> BulkAddOrUpdateForLocationAsync(decimal locationId, List<QrCodeTableLink> linksToUpsert);
}
