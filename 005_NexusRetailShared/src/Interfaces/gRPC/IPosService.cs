/*
 * Defines a MagicOnion gRPC contract for point-of-sale work: POS create, update and delete, POS
 * settings, stock lookup, cash registers, fiscal receipts and reports, counties and localities,
 * bank POS payments, PIN checks, scale readings and kitchen printing. Many operations pass a JSON
 * string, and several also take a procedureName string. Results often come back as tuples that
 * pair a success flag or a count with a message string.
 */
using System;
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IPosService : IService<IPosService>
    {
        UnaryResult<short> GetWorkplaceIdAsync();
        UnaryResult<List<PointOfSaleView>> GetAllPosAsync();
        UnaryResult<PointOfSaleView> GetPosByIdAsync(decimal id);
        UnaryResult<bool> CreatePosAsync(PointOfSaleView pos);
        UnaryResult<bool> UpdatePosAsync(decimal id, PointOfSaleView pos);
        UnaryResult<bool> DeletePosAsync(decimal id);
        UnaryResult<List<ArticleStock>> GetProductStockAsync(PointOfSaleView pos, List<ArticleView> articles);

        UnaryResult<(bool success, string dbMessage)> RegisterPaymentAsync(string paymentJson);
        UnaryResult<bool> UpdatePosSettings(decimal posId, string SettingKey, string settingValue);

        // Cash Register methods
        UnaryResult<List<CashRegisterView>> GetAllCashRegistersAsync();
        UnaryResult<List<CashRegisterView>> GetCashRegistersByLocationAsync(decimal locationId);
        /// <summary>
        /// locationId is optional and defaults to null, so a register can be requested by device
        /// number alone.
        /// </summary>
        UnaryResult<CashRegisterView?> GetCashRegisterByDeviceNumberAsync(short deviceNumber, decimal? locationId = null);
        UnaryResult<int> UpdateFiscalReceiptPrintingStatusAsync(string json);
        UnaryResult<int> UpdateZetNumberAsync(short deviceNumber);
        UnaryResult<(bool success, string message)> PrintFiscalReceiptAsync(PrintFiscalReceiptRequest request);
        UnaryResult<(bool success, string message)> PrintOrderReferenceAsync(string json, string procedureName);
        UnaryResult<decimal?> GetLocalityIdByAdress(string address);

        UnaryResult<List<CountyView>> GetAllCountiesAsync();
        UnaryResult<CountyView?> GetCountyByIdAsync(decimal id);
        UnaryResult<List<LocalityView>> GetAllLocalitiesAsync();
        UnaryResult<LocalityView?> GetLocalityByIdAsync(decimal id);
        UnaryResult<(bool success, string message)> PrintFiscalReportAsync(string json, string procedureName);
        /// <summary>
        /// Returns a count of rows detected, not a bool, alongside the message.
        /// </summary>
        UnaryResult<(int rowsDetected, string message)> CloseCashRegisterAsync(string registerJson);
        UnaryResult<(bool success, string message)> RegisterBankPosPaymentAsync(string json, string procedureName);

        /// <summary>
        /// The PIN arrives as an int and is checked against a given POS. The tuple returns
        /// validity, an admin flag and a message.
        /// </summary>
        UnaryResult<(bool isValid, bool isAdmin, string message)> VerifyUserPin(int pin, decimal posId);
        UnaryResult<(decimal quantity, string message)> GetScaleQuantityAsync(string priceJson,string procedureName);
        UnaryResult<(bool success, string message)> ValidateAndPrintKitchenOrderAsync(PrintKitchenOrderRequest request);
        UnaryResult<bool> UpdateCashRegisterOpenDateAsync(CashRegisterView cashRegister);

        UnaryResult<bool> CheckAccountingDateAsync(DateTime? accountingDate);
    }
}
