/*
 * Declares a MagicOnion unary contract with one call that lists prepay vouchers for two workplace
 * ids and a management id.
 */
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IVoucherService : IService<IVoucherService>
{
    UnaryResult<List<PrepayVoucherView>> GetPrepayVouchersAsync(int voucherWorkplaceId, int managementWorkplaceId, decimal managementId);
}
