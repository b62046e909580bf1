/*
 * Contract for point-of-sale work: reading POS devices and cash registers, registering payments
 * and printing receipts. It also prints order references, kitchen orders and fiscal reports,
 * closes registers, and reads stock, scale quantities, PIN checks and address data. Receipts are
 * identified by receiptId, receiptWorkplaceId and yearMonth together.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface IPosService
{
    ValueTask<short> GetWorkplaceIdAsync();

    ValueTask<List<PointOfSaleView>> GetAllPosAsync();
    ValueTask<PointOfSaleView?> GetPosByIdAsync(decimal id);
    ValueTask<PointOfSaleView?> GetPosByIdAsync(decimal id, Client client);

    /// <summary>
    /// Takes the cash, card and modern-payment amounts side by side. The client and voucher are
    /// optional, totalPrice defaults to 0, and the result pairs a success flag with a message.
    /// </summary>
    Task<(bool success, string message)> RegisterPaymentAsync(PaymentMethods payment, decimal receiptId, short receiptWorkplaceId, string yearMonth, string posId, decimal cashValue, decimal cardValue, decimal modernPaymentValue, Client? client = null, PrepayVoucherView? voucher = null, decimal totalPrice = 0);
    /// <summary>
    /// The setting key is a plain string, of the kind listed in PosSettingsNames.
    /// </summary>
    ValueTask<bool> UpdatePosSetting(PointOfSaleView pos, string SettingKey, string settingValue);

    ValueTask<List<CashRegisterView>> GetCashRegistersAsync();
    ValueTask<CashRegisterView?> GetCashRegisterByDeviceNumberAsync(short deviceNumber, decimal? locationId = null);
    Task<int> UpdateFiscalReceiptPrintingStatusAsync(decimal receiptId, short receiptWorkplaceId, string yearMonth, PointOfSaleView pos, Client? client = null);
    Task<bool> UpdateZetNumberAsync(short deviceNumber, decimal locationId);
    ValueTask<(bool success, string message)> PrintReceiptAsync(PointOfSaleView pos, decimal receiptId, short receiptWorkplaceId, string yearMonth, Client? client = null, bool isCopy = false);
    Task<(bool success, string message)> PrintOrderReferenceAsync(PointOfSaleView pos, string textOrderReference, Client? client = null);
    ValueTask<decimal?> GetLocalityIdByAdress(string address);
    ValueTask<List<CountyView>> GetCountiesAsync();
    ValueTask<List<LocalityView>> GetLocalitiesAsync();
    Task<(bool success, string message)> PrintFiscalReportAsync(string deviceNumber, FiscalReportType reportType, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a zetNumber, an openDate and a locationId, and returns a ZetNumber together with
    /// success and a message.
    /// </summary>
    Task<(int ZetNumber, bool Success, string Message)> CloseCashRegister(PointOfSaleView pos, int zetNumber, DateTime openDate, decimal locationId);
    Task<List<ArticleStock>> GetProductStockAsync(PointOfSaleView pos, List<ArticleView> articles);
    Task<bool> RegisterBankPosPayment(decimal amount, PointOfSaleView pos);
    /// <summary>
    /// Of the two bank-POS payment overloads, only this one accepts a CancellationToken.
    /// </summary>
    Task<bool> RegisterBankPosPayment(decimal amount, PointOfSaleView pos, CancellationToken cancellationToken);
    /// <summary>
    /// Besides success and a message, the result says whether the PIN belongs to an admin.
    /// </summary>
    Task<(bool success, bool isAdmin, string message)> VerifyUserPin(int pin, decimal posId);
    /// <summary>
    /// The tuple order here is quantity, error message, success, which differs from the
    /// success-first tuples elsewhere in this interface.
    /// </summary>
    Task<(decimal quantity, string errorMessage, bool success)> GetScaleQuantityAsync(decimal price, decimal posId);
    ValueTask<(bool success, string message)> ValidateAndPrintKitchenOrderAsync(decimal receiptId, short receiptWorkplaceId, string yearMonth, Client? client = null);
    Task<bool> UpdateCashRegisterOpenDateAsync(CashRegisterView cashRegister);
    Task<bool> CheckAccountingDateAsync(DateTime? accountingDate);
}
