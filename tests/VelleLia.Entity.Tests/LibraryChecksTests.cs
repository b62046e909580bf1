/*
 * Checks the device library's guards, error mapping, status decoding and text converters without
 * real hardware. Each test runs under the Hungarian culture set in the constructor, which uses a
 * comma as its decimal separator. Requests go to an unused local port, a fake handler that returns
 * fixed XML, or the Printer test helper. A shared static status object, reset before every test,
 * carries the device flags that calls leave behind.
 */
using System.Globalization;
using System.Net;
using System.Text;
using VelleLia.Calls;
using VelleLia.Entity;
using VelleLia.Exceptions;
using Xunit;

namespace VelleLia.Entity.Tests;

public class LibraryChecksTests
{
    /// <summary>Answers every post with the same text.</summary>
    private sealed class FixedReply(string text) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text, Encoding.UTF8, "text/xml") });
    }

    public LibraryChecksTests()
    {
        // Both settings are made so that code running on threads that don't inherit the test
        // thread's culture also parses numbers the Hungarian way.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("hu-HU");
        // The status is static, so it is reset here; otherwise flags left by one test would be
        // seen by the next.
        FisCatCall.fisCatStatus = new FisCatStatus();
    }

    [Fact]
    public async Task HelperChecks_RefuseBeforeAnythingIsSent()
    {
        // Nothing listens here: a check that let the call through would end in FisCatPostException.
        var fp = new FisCatRequest($"http://127.0.0.1:{Printer.FreePort()}/");
        // Each call in this group must fail with FisCatValueException rather than
        // FisCatPostException, which proves that its argument check runs before any post.
        await Assert.ThrowsAsync<FisCatValueException>(() => fp.ReadOperator(31));
        await Assert.ThrowsAsync<FisCatValueException>(() => fp.ReadOperator(0));
        await Assert.ThrowsAsync<FisCatValueException>(() => fp.WriteOperator(1, 0, "Tizenegy ch"));
        await Assert.ThrowsAsync<FisCatValueException>(() => fp.OpenFiscalReceipt(new Operator { ClerkID = 1, PassWord = 1000000 }));
        await Assert.ThrowsAsync<FisCatValueException>(() =>
            fp.SaleItem(new SaleItem { ItemName = "Alma", VatCategory = VatEnum.C, UnitPrice = 390 }, 1.2345m));
        await Assert.ThrowsAsync<FisCatValueException>(() => fp.PrintFiscalMemoryDetailReportByDate(new DateTime(1999, 12, 31), DateTime.Today));
        // Both bounds are inclusive: 30 passes the check and reaches the (absent) device.
        await Assert.ThrowsAsync<FisCatPostException>(() => fp.ReadOperator(30));
    }

    [Fact]
    public async Task DeviceErrors_BecomeTheLibrarysExceptions()
    {
        using (var p = new Printer())
        {
            // The device rejects the unknown command, and its error code "1" surfaces on the
            // exception.
            var e = await Assert.ThrowsAsync<FisCatRequestException>(() => p.Request.CustomCommand("xyz"));
            Assert.Equal("1", e.GetErrorCode());
            Assert.StartsWith("FisCat Error: ", e.Message);
            // Handling the error also refreshes the shared static status, so the wrong-command
            // flag can be read afterwards.
            Assert.True(FisCatCall.fisCatStatus.IsWrongCommand);
        }

        // Builds a request whose HttpClient never reaches the network and gets back the given text
        // for every post.
        FisCatRequest Replying(string text) => new FisCatRequest("http://device/", new HttpClient(new FixedReply(text)));
        // A reply that isn't the expected response XML gives FisCatResponseException.
        await Assert.ThrowsAsync<FisCatResponseException>(() => Replying("<html>busy</html>").ReadStatus());
        // The ErrorCode is 0, but the status bytes mark the command as failed, so a status
        // exception is thrown instead.
        await Assert.ThrowsAsync<FisCatStatusException>(() =>
            Replying("<Response><Echo>rs</Echo><Status>00-02-40-00-00-08</Status><Data /><ErrorCode>0</ErrorCode></Response>").OpenDrawer());
        // The shared status was refreshed from those bytes before the throw.
        Assert.True(FisCatCall.fisCatStatus.IsCommandExecuteFailed && FisCatCall.fisCatStatus.IsDayOpened);
        await Assert.ThrowsAsync<FisCatPostException>(() => new FisCatRequest($"http://127.0.0.1:{Printer.FreePort()}/").OpenDrawer());
    }

    [Fact]
    public void FisCatStatus_DecodesTheSixBytes()
    {
        var status = new FisCatStatus { ExtraDataIsVoidRefundOpen = true, ExtraDataCanUsePFT = true };
        // The refresh returns true and sets every flag asserted below from the six hex bytes.
        Assert.True(status.RefreshDataWithResponseStatus("02-02-68-00-20-0A"));
        Assert.True(status.IsWrongCommand && status.IsCommandExecuteFailed);
        Assert.True(status.IsDayOpened && status.IsNonFiscalReceiptOpened && status.IsFiscalReceiptOpened && !status.HasNoPaper);
        Assert.True(status.IsEuroMode && status.IsFiscalModel && status.IsUserRegister && !status.IsUserSuspend);
        Assert.True(status.ExtraDataIsVoidRefundOpen && status.ExtraDataCanUsePFT);   // kept by the refresh

        status.RefreshDataWithResponseStatus("00-00-40-00-00-00");
        Assert.False(new FisCatStatus(status).ExtraDataIsVoidRefundOpen);              // no receipt open
        // The fresh object has all flags false, so the diff keeps exactly the flags that are set
        // on status: the day-opened flag and the void/refund extra flag that the refresh kept.
        var diff = status.Diffs(new FisCatStatus());
        Assert.True(diff.IsDayOpened && diff.ExtraDataIsVoidRefundOpen && !diff.IsWrongCommand);
        // A status string shorter than six bytes makes the refresh throw.
        Assert.ThrowsAny<Exception>(() => status.RefreshDataWithResponseStatus("00-40"));
    }

    [Fact]
    public void ConverterHelp_ReadsTheDevicesNumbersAndDates()
    {
        // Under hu-HU the leading space and the group space are both accepted.
        Assert.Equal(1234, ConverterHelp.TryInt(" 1 234", "n"));
        Assert.Equal(1234.5m, ConverterHelp.TryDecimal("1 234.5", "n"));
        Assert.Equal(1234.5m, ConverterHelp.TryDecimal("1234,5", "n"));
        // The message joins the given name and the raw input: "amount" and "12x" give the text
        // shown.
        Assert.Equal("The amount conversion failed from: 12x",
            Assert.Throws<FisCatConversionException>(() => ConverterHelp.TryDecimal("12x", "amount")).Message);
        Assert.Equal(new DateTime(2024, 3, 5, 8, 30, 0), ConverterHelp.TryDateTime("05-03-24 08:30:00", "t", "dd-MM-yy HH:mm:ss"));
        // Text that doesn't match the exact format given is refused.
        Assert.Throws<FisCatConversionException>(() => ConverterHelp.TryDateTime("2024-03-05", "t", "dd-MM-yy HH:mm:ss"));
        // The enum is read from its numeric text. "9" names no member, so it gives a value
        // exception rather than a conversion exception.
        Assert.Equal(VatEnum.C, ConverterHelp.TryEnum<VatEnum>("3"));
        Assert.Throws<FisCatValueException>(() => ConverterHelp.TryEnum<VatEnum>("9"));
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");   // a dot culture reads the same
        Assert.Equal(1234.5m, ConverterHelp.TryDecimal("1234.5", "n"));
    }
}
