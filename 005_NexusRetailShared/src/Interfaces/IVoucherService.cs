/*
 * Declares one asynchronous read that returns prepay voucher views for a voucher workplace and a
 * management given by id and workplace.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IVoucherService
{
    Task<List<PrepayVoucherView>> GetPrepayVouchersAsync(int voucherWorkplaceId, int managementWorkplaceId, decimal managementId);
}
