/*
 * Declares a MagicOnion unary contract for fiscal receipts. Most calls name a receipt by id,
 * workplace id and a year-month string. Opening a receipt from an order JSON returns values of
 * those same types.
 */
using MagicOnion;
using Nexus.Retail.Shared.DTOs;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IReceiptService : IService<IReceiptService>
    {
        UnaryResult<List<FiscalReceiptView>> GetAllReceiptsAsync();
        UnaryResult<FiscalReceiptView> GetReceiptByIdAsync(decimal id, short workplaceId, string yearMonth);
        UnaryResult<bool> CreateReceiptAsync(FiscalReceiptView receipt);
        /// <summary>
        /// Unlike the other updates, this one takes only the id alongside the full receipt.
        /// </summary>
        UnaryResult<bool> UpdateReceiptAsync(decimal id, FiscalReceiptView receipt);
        UnaryResult<bool> UpdateFiscalReceiptLinesAsync(decimal id, short workplaceId, string yearMonth, string jsonOrder);
        UnaryResult<bool> UpdateFiscalReceiptOrderNumberAsync(decimal id, short workplaceId, string yearMonth, string orderNumber);
        /// <summary>
        /// Returns a success flag paired with a message string rather than a bare bool.
        /// </summary>
        UnaryResult<(bool success, string message)> DeleteReceiptAsync(decimal id, short workplaceId, string yearMonth);
        /// <summary>
        /// Takes the order as a JSON string and returns a tuple whose first three fields match the
        /// receipt key types, plus a printer tag.
        /// </summary>
        UnaryResult<(decimal maxId, short workplaceId, string yearMonth, string printerTag)> OpenFiscalReceiptAsync(string orderJson);
        UnaryResult<List<ReceiptIdentity>> GetAllReceiptIdsAsync();
        UnaryResult<(short workplaceId, decimal articleId, string groupCode)> GetGenericFeeArticleAsync();
    }
}
