/*
 * Every call goes through the FisCatRequest returned by Init, so Init must run first. It fills the
 * static BaseInfo and, through its replies, the shared FisCatCall.fisCatStatus. The receipt calls
 * follow the device's order: open, sell, subtotal, pay, close. Any failure other than the one
 * caught at the end propagates out of Run.
 */
using System.Globalization;
using VelleLia.Calls;
using VelleLia.Entity;
using VelleLia.Exceptions;

// 007: drives the fiscal printer at the URL given (the stand-in stubs/FiscalPrinter), as a
// Hungarian till does: opens the fiscal day, sells two items on one receipt, pays and closes it,
// prints the day's data, writes and reads an operator, then makes one call the library refuses.
static class FiscalExample
{
    /// <summary>
    /// GetAwaiter().GetResult() blocks the caller and rethrows the first exception itself rather
    /// than an AggregateException.
    /// </summary>
    public static void Run(string[] args) => RunAsync(args).GetAwaiter().GetResult();

    static async Task RunAsync(string[] args)
    {
        // Also sets the default for threads that have not set their own culture, so amounts such
        // as 1.5 print with a decimal comma.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("hu-HU");
        string url = args.Length > 0 ? args[0] : FisCatCall.DefaultConnectionString;

        var printer = await FisCatRequest.Init(url);
        var info = FisCatRequest.BaseInfo;
        Console.WriteLine($"device {info.ModalName} {info.SWVersion}, AP {info.ApNumber}, {info.CompanyData.Name} ({info.CompanyData.TaxID})");

        // The status comes from the last reply, so a day that Init found already open is not
        // opened again.
        if (!FisCatCall.fisCatStatus.IsDayOpened)
        {
            var day = await printer.FiscalOpenDay(new List<CashChange> { new CashChange(PaymentEnum.LocalCash, 20000) });
            Console.WriteLine($"fiscal day {day.Zcount} opened with 20000 Ft in the drawer");
        }

        var receipt = await printer.OpenFiscalReceipt();
        Console.WriteLine($"receipt {receipt.Zcount}/{receipt.ReceiptNumber} opened");
        // Here 2 × 549 = 1098 Ft, and the next item adds 1.5 × 390 = 585 Ft, for 1683 Ft as
        // computed here, so the 2000 Ft payment leaves change.
        await printer.SaleItem(new SaleItem { ItemName = "Kenyér", MeasureCode = "db", VatCategory = VatEnum.A, UnitPrice = 549 }, 2);
        await printer.SaleItem(new SaleItem { ItemName = "Alma", MeasureCode = "kg", VatCategory = VatEnum.C, UnitPrice = 390 }, 1.5m);
        var subtotal = await printer.SubTotal();
        Console.WriteLine($"subtotal {subtotal.TotalAmount} Ft (VAT A {subtotal.VatA}, C {subtotal.VatC})");
        var payment = await printer.Payment(new CashChange(PaymentEnum.LocalCash, 2000));
        Console.WriteLine($"paid 2000 Ft ({payment.PaidCode}), change {payment.Change} Ft");
        var closed = await printer.CloseFiscalReceipt();
        Console.WriteLine($"receipt {closed.Suffix} {closed.Zcount}/{closed.ReceiptNumber} closed");

        var daily = await printer.ReadCurrentDailyData();
        Console.WriteLine($"day {daily.Zcount}: {daily.ReceiptCount} receipt(s), taxable A-E {string.Join(" / ", daily.TaxableAmounts)}, " +
            $"net {daily.NetAmount} Ft, grand total {daily.SaleTotal} Ft");

        await printer.WriteOperator(3, 1234, "Kovács A.");
        var op = await printer.ReadOperator(3);
        Console.WriteLine($"operator {op.ClerkID}: {op.ClerkName}, password {op.PassWord}");

        try
        {
            // Only FisCatValueException is caught, so a failure of any other kind still ends the
            // run.
            await printer.ReadOperator(31);
        }
        catch (FisCatValueException e)
        {
            Console.WriteLine($"ReadOperator(31) refused: {e.Message}");
        }
    }
}
