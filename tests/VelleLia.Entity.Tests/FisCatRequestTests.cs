/*
 * Exercises FisCatRequest against a fiscal printer server started for each test on a free loopback
 * port. The tests check both the returned receipt data and the flags that FisCatCall keeps in its
 * static fisCatStatus. Printer sets the culture to hu-HU, replaces that status object, starts
 * FiscalPrinter.Server and waits for FisCatRequest.Init synchronously; disposing the Printer stops
 * the server. Each test builds its own Printer, so device counters start fresh, and turning off
 * parallel runs for the whole assembly keeps tests from sharing the static status at the same
 * time. SellAsync makes the paid receipt of 1600 that several tests build their expected numbers
 * on.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using VelleLia.Calls;
using VelleLia.Entity;
using VelleLia.Exceptions;
using Xunit;

// FisCatCall keeps the device status in one static object, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelleLia.Entity.Tests;

/// <summary>
/// A fresh fiscal printer stand-in on a free port, reached through FisCatRequest.Init, in hu-HU.
/// </summary>
public sealed class Printer : IDisposable
{
    private readonly FiscalPrinter.Server server;
    public FisCatRequest Request { get; }

    public Printer()
    {
        // Sets the culture of the current thread and the default for new threads, so amounts
        // handled in continuations on other threads also use hu-HU.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("hu-HU");
        // Starts from a fresh status object for each printer, because the flags asserted below
        // live in this static field and would otherwise carry over from the last test.
        FisCatCall.fisCatStatus = new FisCatStatus();
        int port = FreePort();
        server = FiscalPrinter.Server.Start(port);
        // A constructor cannot await, so Init is waited on synchronously before any test call uses
        // Request.
        Request = FisCatRequest.Init($"http://127.0.0.1:{port}/").GetAwaiter().GetResult();
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the operating system pick an unused loopback port. The port is
        // read from LocalEndpoint and then released for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Stops only the server; the culture and the static status stay as they are until the next
    /// Printer sets them again.
    /// </summary>
    public void Dispose() => server.Dispose();
}

public class FisCatRequestTests
{
    /// <summary>
    /// Reads the static status afresh on each access, so assertions see the state left by the most
    /// recent call.
    /// </summary>
    private static FisCatStatus Status => FisCatCall.fisCatStatus;
    /// <summary>
    /// The AP number held in FisCatRequest.BaseInfo. It is passed as the origin when this printer's
    /// own receipts are voided or refunded, and it is compared with the journal.
    /// </summary>
    private static string Ap => FisCatRequest.BaseInfo.ApNumber;
    private static SaleItem Item(string name, VatEnum vat, decimal price) =>
        new SaleItem { ItemName = name, MeasureCode = "db", VatCategory = vat, UnitPrice = price };

    // One paid receipt: 1000 (A) + 2 x 300 (B) = 1600.
    private static async Task<ReceiptBase> SellAsync(FisCatRequest fp)
    {
        await fp.OpenFiscalReceipt();
        await fp.SaleItem(Item("Kenyér", VatEnum.A, 1000), 1);
        await fp.SaleItem(Item("Tej", VatEnum.B, 300), 2);
        await fp.Payment(new CashChange(PaymentEnum.LocalCash));
        return await fp.CloseFiscalReceipt();
    }

    [Fact]
    public async Task DayAndReceipt_TotalsReachTheDailyData()
    {
        using var p = new Printer();
        var fp = p.Request;
        // Opening the day with 10000 in cash returns Z count 1 on a fresh printer. That 10000
        // shows up later as the OpenDay cash flow.
        Assert.Equal(1, (await fp.FiscalOpenDay(new List<CashChange> { new CashChange(PaymentEnum.LocalCash, 10000) })).Zcount);
        Assert.True(Status.IsDayOpened);

        var open = await fp.OpenFiscalReceipt();
        // The first receipt of Z 1 is number 1 with suffix NY, both when it opens and when it
        // closes.
        Assert.Equal((1, 1, "NY"), (open.Zcount, open.ReceiptNumber, open.Suffix));
        Assert.True(Status.IsFiscalReceiptOpened);
        await fp.SaleItem(Item("Kenyér", VatEnum.A, 1000), 2, 10);      // 2000 less 10 %
        await fp.SaleItem(Item("Alma", VatEnum.C, 500), 1.5m);          // 750
        await fp.Discount(DiscountBaseModeEnum.FixAmount, -50);         // on the last item's VAT C
        var subtotal = await fp.SubTotal();
        // Totals: 2000 less 10 % is 1800, and 1.5 x 500 = 750 less 50 is 700, so 2500 in all. VatA
        // and VatC are the VAT parts contained in the 1800 of category A and the 700 of category
        // C.
        Assert.Equal((2500m, 85.71m, 148.82m), (subtotal.TotalAmount, subtotal.VatA, subtotal.VatC));
        var payment = await fp.Payment(new CashChange(PaymentEnum.LocalCash, 3000));
        // 3000 paid against 2500 gives 500 change, returned as text.
        Assert.Equal("500", payment.Change);
        var closed = await fp.CloseFiscalReceipt();
        Assert.Equal((1, 1, "NY"), (closed.Zcount, closed.ReceiptNumber, closed.Suffix));
        Assert.False(Status.IsFiscalReceiptOpened);

        var daily = await fp.ReadCurrentDailyData();
        // Taxable amounts for each VAT category after discounts: 1800 in the first slot and 700 in
        // the third.
        Assert.Equal(new[] { 1800m, 0, 700, 0, 0 }, daily.TaxableAmounts);
        // The 250 discount is the 200 taken off the bread plus the 50 taken off the apples. Net
        // amount and sale total are both 2500.
        Assert.Equal((1, 250m, 2500m, 2500m), (daily.ReceiptCount, daily.DiscountAmount, daily.NetAmount, daily.SaleTotal));
        Assert.Equal(10000m, (await fp.ReadXData(CashFlowTypesEnum.OpenDay)).LocalCash);
        // The Payment cash flow holds the 2500 the receipt cost, not the 3000 handed over.
        Assert.Equal(2500m, (await fp.ReadXData(CashFlowTypesEnum.Payment)).LocalCash);
    }

    [Fact]
    public async Task NonFiscalReceipt_OpensPrintsAndCloses()
    {
        using var p = new Printer();
        var fp = p.Request;
        // Non-fiscal receipt numbers come back as strings. Both are "1" on a fresh printer, at
        // opening and at closing.
        Assert.Equal("1", (await fp.OpenNonFiscal()).OpenNonFiscalReceiptNumber);
        Assert.True(Status.IsNonFiscalReceiptOpened);
        await fp.PrintNonFiscalText(new List<TextLine> { new TextLine { linetext = "Asztal 4" }, new TextLine { linetext = "Rendelés: 2 kávé" } });
        Assert.Equal("1", (await fp.CloseNonFiscal()).CloseNonFiscalReceiptNumber);
        Assert.False(Status.IsNonFiscalReceiptOpened);
    }

    [Fact]
    public async Task VoidAndRefund_OfAnEarlierReceipt()
    {
        using var p = new Printer();
        var fp = p.Request;
        await fp.FiscalOpenDay();
        await SellAsync(fp);
        // Voids receipt 1 of Z 1, the sale made by SellAsync; the void itself takes the next
        // receipt number, 2.
        var voided = await fp.VoidFiscalReceipt(Ap, DateTime.Today, OriginalReceiptTypeEnum.FiscalReceipt, 1, 1, VoidReasonEnum.IncorrectData, null);
        Assert.Equal((1, 2), (voided.Zcount, voided.ReceiptNumber));
        // The void finishes in one call and leaves no void or refund receipt open.
        Assert.False(Status.ExtraDataIsVoidRefundOpen);
        var again = await Assert.ThrowsAsync<FisCatRequestException>(() =>
            fp.VoidFiscalReceipt(Ap, DateTime.Today, OriginalReceiptTypeEnum.FiscalReceipt, 1, 1, VoidReasonEnum.IncorrectData, null));
        // Voiding the same receipt a second time is refused, and the device returns error code
        // "2".
        Assert.Equal("2", again.GetErrorCode());

        // Sells receipt 3, then refunds one unit of its second line (the milk, 300) as receipt 4
        // with suffix V.
        await SellAsync(fp);
        var refund = await fp.RefundFiscalReceipt(Ap, DateTime.Today, 1, 3, RefundReasonEnum.FaultyProduct, null,
            new List<RefundItem> { new RefundItem { Rownum = 2, Qty = 1 } });
        Assert.Equal((4, "V"), (refund.ReceiptNumber, refund.Suffix));

        // Another device's receipt: the refund receipt stays open for its lines and takes no payment.
        await fp.RefundFiscalReceipt("B00000001", DateTime.Today, 7, 12, RefundReasonEnum.CustomerWithdrawal, null);
        // The void/refund flag and the open-receipt flag both stay set until CloseRefundReceipt.
        Assert.True(Status.ExtraDataIsVoidRefundOpen && Status.IsFiscalReceiptOpened);
        await Assert.ThrowsAsync<FisCatNotSupportedException>(() => fp.Payment(new CashChange(PaymentEnum.LocalCash)));
        // The line refunded from the other device is entered by hand. Its 300 plus the earlier 300
        // makes 600 refunded in all.
        await fp.RefundSaleItem(Item("Tej", VatEnum.B, 300), 1);
        Assert.Equal("V", (await fp.CloseRefundReceipt()).Suffix);
        Assert.False(Status.ExtraDataIsVoidRefundOpen);

        var daily = await fp.ReadCurrentDailyData();
        // One void of 1600 and two refunds of 300 each, 600 in all.
        Assert.Equal((1, 1600m, 2, 600m), (daily.VoidCount, daily.VoidAmountValue, daily.RefundCount, daily.RefundAmount));
        // Two sales of 1600 give 3200. Net takes off the voided 1600 and the refunded 600, leaving
        // 1000.
        Assert.Equal(3200m - 1600 - 600, daily.NetAmount);
    }

    [Fact]
    public async Task CashInAndOut_ReachTheCashFlows()
    {
        using var p = new Printer();
        var fp = p.Request;
        await fp.FiscalOpenDay();
        var cashIn = await fp.CashIn(CashInReasonEnum.CashierCashIn,
            new List<CashChange> { new CashChange(PaymentEnum.LocalCash, 5000), new CashChange(PaymentEnum.Euro, 10.5m) });
        // A cash-in is a receipt of its own, with suffix RA and number 1 in Z 1. The cash-out
        // after it is number 2, with suffix PO.
        Assert.Equal(("RA", 1, 1), (cashIn.Suffix, cashIn.Zcount, cashIn.ReceiptNumber));
        var cashOut = await fp.CashOut(CashOutReasonEnum.Skim, new List<CashChange> { new CashChange(PaymentEnum.LocalCash, 2000) });
        Assert.Equal(("PO", 2), (cashOut.Suffix, cashOut.ReceiptNumber));

        var raised = await fp.ReadXData(CashFlowTypesEnum.RaiseAmount);
        // Euros are kept as given and also converted: 10.5 euros show a forint value of 4200,
        // which is 400 per euro on a fresh printer.
        Assert.Equal((5000m, 10.5m, 4200m), (raised.LocalCash, raised.Euro, raised.EuroHufValue));
        Assert.Equal(2000m, (await fp.ReadXData(CashFlowTypesEnum.PaidOut)).LocalCash);
        // Local cash takes no fillér.
        await Assert.ThrowsAsync<FisCatValueException>(() =>
            fp.CashIn(CashInReasonEnum.Tip, new List<CashChange> { new CashChange(PaymentEnum.LocalCash, 10.5m) }));
    }

    [Fact]
    public async Task CloseDayReport_StartsTheNextZ()
    {
        using var p = new Printer();
        var fp = p.Request;
        await fp.FiscalOpenDay();
        await SellAsync(fp);
        await fp.PrintGeneralReport(GeneralRiportTypesEnum.X_Daily);
        // Closing the day clears the day flag. The daily data moves to Z 2 with no receipts, while
        // SaleTotal still reads 1600.
        await fp.CloseDay();
        Assert.False(Status.IsDayOpened);
        var daily = await fp.ReadCurrentDailyData();
        Assert.Equal((2, 0, 1600m), (daily.Zcount, daily.ReceiptCount, daily.SaleTotal));
        // Once the day is closed, a fiscal receipt cannot be opened until FiscalOpenDay runs
        // again, and that call returns Z 2.
        await Assert.ThrowsAsync<FisCatRequestException>(() => fp.OpenFiscalReceipt());
        Assert.Equal(2, (await fp.FiscalOpenDay()).Zcount);
    }

    [Fact]
    public async Task Settings_WrittenThenRead()
    {
        using var p = new Printer();
        var fp = p.Request;
        // Operator 5 is written with password 4321 and read back. A login with the wrong password
        // 1111 is refused, and only the correct one sets IsUserRegister.
        await fp.WriteOperator(5, 4321, "Kiss Anna");
        var op = await fp.ReadOperator(5);
        Assert.Equal((5, "Kiss Anna", 4321), (op.ClerkID, op.ClerkName, op.PassWord));
        await Assert.ThrowsAsync<FisCatRequestException>(() => fp.UserLogin(5, 1111));
        await fp.UserLogin(5, 4321);
        Assert.True(Status.IsUserRegister);

        await fp.WriteFtEuroRate(385.5m);
        Assert.Equal(385.5m, (await fp.ReadFtEuroRate()).ExchangeRate);
        await fp.WriteTailMessages(new List<string> { "Köszönjük", "a vásárlást!" });
        // The two tail lines written come back padded to four entries with empty strings.
        Assert.Equal(new[] { "Köszönjük", "a vásárlást!", "", "" }, (await fp.ReadTailMessages()).Select(t => t.TailLine));
        var time = new DateTime(2030, 5, 6, 7, 8, 9);
        await fp.WriteDevTime(time);
        // The device clock keeps running after WriteDevTime, so the time read back may be up to
        // five seconds after the time written.
        Assert.InRange((await fp.ReadDevTime()).DeviceTime, time, time.AddSeconds(5));
        await fp.WriteCheckData(CheckDataEnum.AutoShowEuroAmount, true);
        Assert.True((await fp.ReadCheckData(CheckDataEnum.AutoShowEuroAmount)).Value);
        // A flag that was never written reads false.
        Assert.False((await fp.ReadCheckData(CheckDataEnum.ForceTender)).Value);

        await fp.WriteCustomPaymentName(new List<string> { "SZÉP kártya", "Utalvány" });
        Assert.Equal(new[] { "SZÉP kártya", "Utalvány" }, (await fp.ReadCustomPaymentName()).Name);
        await fp.FiscalOpenDay();
        // Custom payment names can be written before the day opens, but not while it is open.
        await Assert.ThrowsAsync<FisCatNotSupportedException>(() => fp.WriteCustomPaymentName(new List<string> { "X" }));
    }

    [Fact]
    public async Task Receipts_ReadBack()
    {
        using var p = new Printer();
        var fp = p.Request;
        await fp.FiscalOpenDay();
        await SellAsync(fp);
        var customer = new Customer { name = "Minta Kft.", taxRefNum = "12345678242", postCode = "1051", city = "Budapest", address = "Fő", streetType = "utca", houseNumber = "1" };
        // An invoice receipt with customer data, paid by card and closed with suffix SZ. It
        // follows the sale as receipt 2 of Z 1.
        await fp.OpenInvoiceReceipt(null, customer);
        await fp.SaleItem(Item("Asztal", VatEnum.C, 25000), 1);
        await fp.Payment(new CashChange(PaymentEnum.CreditCard));
        Assert.Equal("SZ", (await fp.CloseInvoiceReceipt()).Suffix);

        // Receipt 1 of Z 1 holds the two SellAsync lines; the second line totals 600 (2 x 300).
        var fiscal = await fp.ReadFiscalReceipt(1, 1);
        Assert.Equal(new[] { "Kenyér", "Tej" }, fiscal.ItemList.Select(i => i.Name));
        Assert.Equal(600m, fiscal.ItemList[1].TotalValue);
        Assert.StartsWith("NY", fiscal.ReceiptNumber);
        var invoice = await fp.ReadInvoiceReceipt(1, 2);
        Assert.False(string.IsNullOrEmpty(invoice.InvoiceId));
        Assert.Equal(("Minta Kft.", "12345678242"), (invoice.CustomerData.Name, invoice.CustomerData.TaxNumber));
        Assert.Equal(invoice.InvoiceId, (await fp.ReadSaleReceipt(1, 2)).InvoiceId);
        // Reading receipt number 9, which was never issued, is refused with error code "4".
        Assert.Equal("4", (await Assert.ThrowsAsync<FisCatRequestException>(() => fp.ReadFiscalReceipt(1, 9))).GetErrorCode());

        // ReadXMLData for Z 1 returns a journal with one fiscal receipt and one invoice, and its
        // AP number matches the one in BaseInfo.
        var journal = (await fp.ReadXMLData(1)).Content;
        Assert.Equal((1, 1), (journal.FiscalReceipts.Count, journal.Invoices.Count));
        Assert.Equal(Ap, journal.receiptinfnum.Single().APNumber);
    }
}
