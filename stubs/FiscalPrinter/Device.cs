// Stand-in for the fiscal printer: the device's state (fiscal day, open receipt, receipt counter,
// journal of receipts, cash flows, operators, settings written) and its answer to every command
// FisCatRequest sends, in the element names VelleLia's Results/F* classes read. Nothing is
// printed. A command it does not know gets ErrorCode 1.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FiscalPrinter;

public sealed class Device
{
    private const string UnknownCommand = "1", WrongState = "2", BadArgument = "3", NotFound = "4";
    private const string ApNumber = "A12345678", TaxNumber = "12345678-2-42", Model = "FP stand-in";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Dictionary<string, decimal> VatRates = new() { ["A"] = 5, ["B"] = 18, ["C"] = 27, ["D"] = 0, ["E"] = 0 };

    // Settings that are only written and read back: read command, write command, element, key fields, default.
    // swoo/sboo read with the argument R and write with 0/1.
    private static readonly (string Read, string Write, string Element, int Keys, string Default)[] Settings =
    {
        ("rfc", "wfc", "ftEuroRate", 0, "400"), ("rtm", "wtm", "TailLine", 1, ""), ("rts", "wts", "TailSpaceLine", 0, "1"),
        ("rpd", "wpd", "PrinterDensity", 0, "5"), ("rsl", "wsl", "SubtotalLimit", 0, "0"), ("rcd", "wcd", "Option", 1, "0"),
        ("rssm", "wssm", "SelfServiceMode", 0, "0"), ("rum", "wum", "UsbMode", 0, "0"), ("radvert", "wadvert", "Advertisement", 0, "0\n"),
        ("rrp", "wrp", "Option", 0, "0"), ("rps", "wps", "PortSetting", 1, "1"), ("swoo", "swoo", "WifiState", 0, "1"),
        ("sboo", "sboo", "BlueToothState", 0, "0"),
    };

    // Commands that only act (reports, journal and memory prints, tests, paper, display and updates).
    private static readonly HashSet<string> ActOnly = new()
    {
        "od", "rp", "co", "pfdrn", "pfdrd", "pfsrn", "pfsrd", "pcdej", "pbdej", "pdtdejd", "pztzejd", "pzrej", "plcej",
        "psr", "psyr", "pdi", "pps", "pcd", "u", "r", "tcg", "tpmt", "srv", "rtct", "et", "wt", "ust", "uaeesw", "ccs",
    };

    private sealed class DeviceError(string code) : Exception(code) { public string Code { get; } = code; }

    private sealed class Line
    {
        public string Type = "", Name, Barcode, Unit, Vat, Remark1 = "", Remark2 = "";
        public decimal Price, Qty, Amount;
    }

    private sealed class Receipt
    {
        public string Kind, Reason = "", PaidMode = "", Original = "";
        public int Day, No, Rsr;
        public DateTime At;
        public bool Bottle, Closed, Cancelled, Voided;
        public string[] Customer;
        public List<Line> Lines = new();
        public List<(string Code, decimal Amount, decimal Huf)> Payments = new();
        public decimal Change;
        public decimal Total => Lines.Sum(l => l.Amount);
        public decimal Paid => Payments.Sum(p => p.Huf);
        public string Number => $"{Kind} {ApNumber} {Day:D4}/{No:D5}";
    }

    private readonly Dictionary<string, string> settings = new();
    private readonly Dictionary<int, (string Name, int Password)> operators = new();
    private readonly List<Receipt> journal = new();
    private readonly DateTime started = DateTime.Now;
    private List<(string Code, decimal Amount)> openingCash = new();
    private string[] paymentNames = new string[8];
    private List<(string Name, decimal Rate)> currencies = new();
    private TimeSpan clock;
    private DateTime lastZ;
    private int day = 1, receiptNo, nonFiscalCount, rsr, clerk;
    private bool dayOpen, euroMode, nonFiscalOpen;
    private Receipt open;
    private string display = "";

    private DateTime Now => DateTime.Now + clock;

    public string Answer(List<string> commands)
    {
        var data = new XElement("Data");
        string error = "0";
        foreach (string command in commands)
        {
            string[] fields = command.Split('\t');
            try
            {
                var line = Run(fields[0], fields[1..]);
                if (line != null) data.Add(line);
            }
            catch (Exception e)
            {
                error = e is DeviceError d ? d.Code : BadArgument;
                break;
            }
        }
        return new XElement("Response",
            new XElement("Echo", string.Join(",", commands.Select(c => c.Split('\t')[0]))),
            new XElement("Status", Status(error == UnknownCommand, error != "0" && error != UnknownCommand)),
            data, new XElement("ErrorCode", error)).ToString(SaveOptions.DisableFormatting);
    }

    // Six status bytes; bit values as FisCatStatus reads them (index 0 of a byte is its top bit).
    private string Status(bool wrongCommand, bool failed)
    {
        int[] b =
        {
            wrongCommand ? 0x02 : 0, failed ? 0x02 : 0,
            (dayOpen ? 0x40 : 0) | (nonFiscalOpen ? 0x20 : 0) | (open != null ? 0x08 : 0),
            0, euroMode ? 0x20 : 0, 0x08 | (clerk > 0 ? 0x02 : 0),
        };
        return string.Join("-", b.Select(x => x.ToString("X2")));
    }

    private XElement Run(string name, string[] a)
    {
        switch (name)
        {
            case "rd":
                return Row(E("ModalName", Model), E("SWVersion", "V0006"), E("HWVersion", "H0001"), E("CheckSum", "0000"),
                    E("EuroDuplexKft", ""), E("FiscalTime", Date(started)), E("LastRegisterTime", Date(started)),
                    E("SerialNumber", "SN0000001"), E("ApNum", ApNumber), E("IMEI", ""), E("IMSI", ""), E("ICCID", ""),
                    E("LastZ", day - 1), E("LastZTime", Date(lastZ == default ? started : lastZ)), E("CurrentZ", day),
                    E("CurrentTime", Date(Now)), E("Status", Status(false, false)), E("TaxNumber", TaxNumber), E("IRS", "1051"),
                    E("Company", "Stand-in Kft."), E("Address", "Budapest, Fő utca 1."), E("FileSize", journal.Count),
                    E("PollTime", "0"), E("LastSendXmlNumber", day - 1), E("TotalXmlNumber", day));
            case "rs":
                int aee = open == null ? 0 : open.Payments.Count == 0 ? 1 : open.Paid < open.Total ? 2 : 3;
                return Row(E("AEEState", aee), E("SaleListNum", DaySales().Count), E("ReceiptType", open?.Kind ?? ""),
                    E("LineText", display), E("Busy", 0), E("UpdateState", 0), E("BlockState", 0), E("TableState", 0));
            case "ro":
                var op = Operator(int.Parse(a[0]));
                return Row(E("ClerkID", int.Parse(a[0])), E("PassWord", op.Password), E("ClerkName", op.Name));
            case "wo":
                operators[int.Parse(a[0])] = (a[1], int.Parse(a[2]));
                return null;
            case "ul":
                Login(int.Parse(a[0]), int.Parse(a[1]));
                return null;
            case "rdt":
                return Row(E("Time", Now.ToString("dd-MM-yy HH:mm:ss", Inv)));
            case "wdt":
                clock = DateTime.ParseExact(a[0], "dd-MM-yy HH:mm:ss", Inv) - DateTime.Now;
                return null;
            case "rcpm":
                var names = paymentNames.Where(n => !string.IsNullOrEmpty(n)).ToList();
                return Row(E("Count", names.Count), names.Select(n => E("Name", n)));
            case "wcpm":
                paymentNames = a[0].Split('\n');
                return null;
            case "rcfc":
                return Row(E("Count", currencies.Count), currencies.Select(c => E("Items", E("Name", c.Name), E("Rate", Num(c.Rate)))));
            case "wcfc":
                currencies = a.Chunk(2).Select(p => (p[0], Dec(p[1]))).ToList();
                return null;
            case "rsd":
                return Row(E("ServiceDate", started.AddYears(1).ToString("dd-MM-yy", Inv)));
            case "raed":
                return Row(E("PrepareDate", "2099.01.01. 00:00"), E("IntoEuroDate", "2099.01.01. 00:00"), E("EndPrintFtDate", "2099.12.31. 00:00"));
            case "rxd":
                return CashFlows(int.Parse(a[0]));
            case "rcdd":
                return DailyData();
            case "rl":
                var sales = DaySales();
                int list = int.Parse(a[0]);
                if (list == 0) return Row(sales.Count);
                if (list > sales.Count) throw new DeviceError(NotFound);
                return Row(sales[list - 1].Lines.Select(ItemXml));
            case "dft":
                display = string.Join("\n", a.TakeLast(2));
                return null;
            case "clr":
                display = "";
                return null;
            case "sdt":
                display = Now.ToString("yyyy.MM.dd HH:mm", Inv);
                return null;
            case "fod":
                Require(!dayOpen && open == null);
                var fields = a.Where(x => x != "").ToList();
                euroMode = fields.FirstOrDefault() == "R";
                if (euroMode) fields.RemoveAt(0);
                openingCash = fields.SelectMany(f => f.Split('|')).Select(Cash).ToList();
                dayOpen = true;
                return Row(E("Status", day));
            case "ofr":
                Require(dayOpen && open == null && !nonFiscalOpen);
                Login(int.Parse(a[0]), int.Parse(a[1]));
                string type = a.Length > 3 ? a[3] : "";
                open = NewReceipt(type == "I" ? "SZ" : type == "R" ? "V" : "NY");
                open.Bottle = type == "R";
                if (type == "I") open.Customer = a[4..11];
                if (type == "R") open.Reason = a[4];
                return Row(E("ReceiptNo", $"{day}/{open.No}"));
            case "sbt":
                Require(open != null && open.Payments.Count == 0);
                var item = new Line
                {
                    Name = a[1], Remark1 = a[2], Unit = a[3], Remark2 = a[4], Barcode = a[5], Vat = a[6],
                    Price = Dec(a[8]), Qty = Dec(a[9]),
                };
                item.Amount = Math.Round(item.Price * item.Qty, 2);
                if (!VatRates.ContainsKey(item.Vat)) throw new DeviceError(BadArgument);
                open.Lines.Add(item);
                decimal discount = Dec(a[10].TrimEnd('%'));
                if (discount != 0) Adjust(a[10].EndsWith('%'), -discount, item.Vat);
                return null;
            case "ec":
                Require(open != null && open.Lines.Count > 0 && open.Payments.Count == 0);
                open.Lines.RemoveAt(open.Lines.Count - 1);
                return null;
            case "d":
                Require(open != null && open.Payments.Count == 0);
                string[] parts = a[0].Split('\n'), head = parts[0].Split(',');
                string mode = head[0].TrimStart('T');
                decimal value = Dec(head[1]) * (mode == "M" || mode == "D" ? -1 : 1);
                Adjust(mode == "M" || mode == "P", value, parts.Length > 1 ? parts[1].Split(',')[0] : null);
                return null;
            case "st":
                Require(open != null);
                decimal stDiscount = Dec(a[2]);
                if (stDiscount != 0) Adjust(true, -stDiscount, null);
                return Row(E("TotalAmount", Num(open.Total)),
                    VatRates.Select(v => E("TAXAmount" + v.Key, Num(Math.Round(VatOf(open, v.Key) * v.Value / (100 + v.Value), 2)))));
            case "pft":
                Require(open != null);
                return null;
            case "pmt":
                Require(open != null && (open.Kind == "NY" || open.Kind == "SZ") && open.Lines.Count > 0 && open.Paid < open.Total);
                string code = a[2];
                decimal rate = Rate(code), amount = a[3] == "" ? 0 : Dec(a[3]);
                if (amount == 0) amount = Math.Round((open.Total - open.Paid) / rate, 2);
                open.Payments.Add((code, amount, Math.Round(amount * rate, 2)));
                open.Change = Math.Max(0, open.Paid - open.Total);
                return Row(E("PaidCode", code), E("ResidualAmount", Num(Math.Max(0, open.Total - open.Paid))),
                    E("SubtotlAmount", Num(open.Total)), E("ChangeAmount", Num(open.Change)), E("UnSupport", "0"),
                    E("PayList", open.Payments.Select(p => E("Item", E("Name", p.Code), E("Amount", Num(p.Amount))))));
            case "cfr":
                Require(open != null && (open.Kind != "NY" && open.Kind != "SZ" || open.Lines.Count > 0 && open.Paid >= open.Total));
                open.Closed = true;
                var closed = open;
                open = null;
                return Row(E("ReceiptNo", $"{closed.Day}/{closed.No}"));
            case "celfr":
                Require(open != null);
                open.Cancelled = true;
                open = null;
                return null;
            case "onfr":
                Require(open == null && !nonFiscalOpen);
                nonFiscalOpen = true;
                return Row(E("OIssuedReceipts", ++nonFiscalCount));
            case "pnft":
                Require(nonFiscalOpen);
                return null;
            case "cnfr":
                Require(nonFiscalOpen);
                nonFiscalOpen = false;
                return Row(E("CIssuedReceipts", nonFiscalCount));
            case "sfr":
            case "sar":
            case "bbr":
                return VoidOrRefund(name, a);
            case "ra":
            case "po":
            case "cpmm":
                Require(dayOpen && open == null);
                var doc = NewReceipt(name.ToUpperInvariant()[..2]);
                var entries = (name == "cpmm" ? a[0].Split('\n') : a[1].Split('|')).Where(x => x != "COPY1").Select(Cash);
                doc.Payments = entries.Select(c => (c.Code, c.Amount, Math.Round(c.Amount * Rate(c.Code), 2))).ToList();
                if (name == "cpmm")
                    doc.Payments.Add((a[1], -doc.Paid / Rate(a[1]), -doc.Paid));
                doc.Reason = name == "cpmm" ? "" : a[0];
                doc.Closed = true;
                return Row(E("ReceiptNum", $"{doc.Kind}/{ApNumber}/{day}/{doc.No}"));
            case "pgr":
                if (a[1] == "19")
                {
                    Require(dayOpen && open == null && !nonFiscalOpen);
                    dayOpen = false;
                    lastZ = Now;
                    day++;
                    receiptNo = 0;
                }
                return null;
            case "rfr":
                string kinds = a[0] switch { "1" => "NY SZ", "3" => "V", "4" => "S", _ => throw new DeviceError(BadArgument) };
                var found = journal.FirstOrDefault(r => r.Closed && r.Day == int.Parse(a[1]) && r.No == int.Parse(a[2]) && kinds.Split(' ').Contains(r.Kind))
                    ?? throw new DeviceError(NotFound);
                return Row(E("FileContent", ReceiptXml(found)));
            case "rxml":
                int file = int.Parse(a[0]);
                if (file < 1 || file > day) throw new DeviceError(NotFound);
                var rows = new XElement("ROWS",
                    E("INF", E("DTS", Iso(started)), E("DTY", Model), E("DFW", "V0006"), E("TSZ", TaxNumber), E("NAM", "Stand-in Kft."), E("APN", ApNumber)),
                    E("LON", E("DTS", Iso(Now)), E("APN", ApNumber), E("LFN", file)),
                    journal.Where(r => r.Day == file && r.Closed && "NY SZ S V".Split(' ').Contains(r.Kind)).Select(ReceiptXml));
                string inner = string.Concat(rows.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
                // The reader keeps the first 45 characters and drops the next 184 (the root's
                // namespace attributes), so the head and the attributes are laid out to those widths.
                string file45 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ROWS".PadRight(45)
                    + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"rows.xsd\"".PadRight(184);
                return Row(E("FileContent", file45 + ">" + inner + "</ROWS>"));
        }

        var setting = Settings.FirstOrDefault(s => s.Read == name || s.Write == name);
        if (setting.Read != null)
        {
            bool read = name == setting.Read && (setting.Read != setting.Write || a.FirstOrDefault() == "R");
            string key = setting.Read + "\t" + string.Join("\t", a.Take(setting.Keys));
            if (read) return Row(E(setting.Element, settings.GetValueOrDefault(key, setting.Default)));
            settings[key] = string.Join("\t", a.Skip(setting.Keys));
            return null;
        }
        // Act-only commands get an empty answer with ErrorCode 0 and change no state here,
        // whatever their arguments. The device itself carries out the report, print or test.
        if (ActOnly.Contains(name)) return null;
        throw new DeviceError(UnknownCommand);
    }

    // sfr voids and bbr refunds a receipt of this device at once; for another device's receipt, and
    // for sar, a void or refund receipt is opened for the lines that follow (closed by cfr).
    private XElement VoidOrRefund(string name, string[] a)
    {
        Require(dayOpen && open == null && !nonFiscalOpen);
        bool own = a[0].Trim().Equals(ApNumber, StringComparison.OrdinalIgnoreCase) && name != "sar";
        int z = int.Parse(a[3]), n = int.Parse(a[4]);
        var original = own ? journal.FirstOrDefault(r => r.Closed && r.Day == z && r.No == n && r.Kind is "NY" or "SZ")
            ?? throw new DeviceError(NotFound) : null;
        if (original?.Voided == true) throw new DeviceError(WrongState);
        var receipt = NewReceipt(name == "bbr" ? "V" : "S");
        receipt.Customer = a[6..13];
        receipt.Reason = a[5];
        receipt.PaidMode = a[13];
        receipt.Original = original?.Number ?? $"{a[2]} {a[0]} {z:D4}/{n:D5}";
        if (own)
        {
            var sold = original.Lines.Where(l => l.Type == "").ToList();
            var items = name == "bbr" && a.Length > 14 && a[14] != ""
                ? a[14].Split(',').Select(x => x.Split(':')).Select(x => (Line: sold[int.Parse(x[0]) - 1], Qty: Dec(x[1])))
                : sold.Select(l => (Line: l, Qty: l.Qty));
            receipt.Lines = items.Select(x => new Line
            {
                Name = x.Line.Name, Barcode = x.Line.Barcode, Unit = x.Line.Unit, Vat = x.Line.Vat, Price = x.Line.Price,
                Qty = x.Qty, Amount = Math.Round(x.Line.Price * x.Qty, 2),
            }).ToList();
            original.Voided = name == "sfr";
            receipt.Closed = true;
        }
        else open = receipt;
        return Row(E("ReceiptNo", $"{day}/{receipt.No}"));
    }

    private XElement DailyData()
    {
        var today = journal.Where(r => r.Day == day && r.Closed).ToList();
        var sales = today.Where(r => r.Kind == "NY" || r.Kind == "SZ").ToList();
        var voids = today.Where(r => r.Kind == "S").ToList();
        var returns = today.Where(r => r.Kind == "V" && !r.Bottle).ToList();
        var lines = sales.SelectMany(r => r.Lines).ToList();
        // Void and refund receipts count by their size, whichever sign their lines were sent with.
        static decimal Size(IEnumerable<Receipt> rs) => rs.Sum(r => Math.Abs(r.Total));
        decimal grand = journal.Where(r => r.Closed && (r.Kind == "NY" || r.Kind == "SZ")).Sum(r => r.Total);
        return Row(E("ZNum", day), VatRates.Keys.Select(v => E("TaxAbleAmount", Num(sales.Sum(r => VatOf(r, v))))),
            E("NetAmount", Num(sales.Sum(r => r.Total) - Size(voids) - Size(returns))),
            E("SurchargeAmount", Num(lines.Where(l => l.Type == "I").Sum(l => l.Amount))),
            E("VoidAmount", Num(-lines.Where(l => l.Type == "" && l.Price < 0).Sum(l => l.Amount))),
            E("DiscountAmount", Num(-lines.Where(l => l.Type == "D").Sum(l => l.Amount))),
            E("BottleBackAmount", Num(Size(today.Where(r => r.Bottle)))),
            E("ReceiptCount", sales.Count(r => r.Kind == "NY")), E("InvoiceCount", sales.Count(r => r.Kind == "SZ")),
            E("TotalReceiptCount", today.Count(r => r.Kind is "NY" or "SZ" or "S" or "V")),
            E("InteruptCount", journal.Count(r => r.Day == day && r.Cancelled)),
            E("StronoCount", voids.Count), E("StronoAmount", Num(Size(voids))),
            E("ReturnCount", returns.Count), E("ReturnAmount", Num(Size(returns))), E("SaleTotal", Num(grand)));
    }

    // Money by payment code for one CashFlowTypesEnum: 1 day opening, 2 receipt payments (cash less
    // the change given) and payment changes, 3 cash in, 4 cash out, 5 drawer (no money moves).
    private XElement CashFlows(int type)
    {
        var today = journal.Where(r => r.Day == day && r.Closed).ToList();
        List<(string Code, decimal Amount)> flows = type switch
        {
            1 => openingCash,
            2 => today.Where(r => r.Kind is "NY" or "SZ" or "CP")
                .SelectMany(r => r.Payments.Select(p => (p.Code, p.Amount)).Append(("P", -r.Change))).ToList(),
            3 => today.Where(r => r.Kind == "RA").SelectMany(r => r.Payments.Select(p => (p.Code, p.Amount))).ToList(),
            4 => today.Where(r => r.Kind == "PO").SelectMany(r => r.Payments.Select(p => (p.Code, p.Amount))).ToList(),
            5 => new List<(string Code, decimal Amount)>(),
            _ => throw new DeviceError(BadArgument),
        };
        decimal Sum(string code) => flows.Where(f => f.Code == code).Sum(f => f.Amount);
        return Row(E("XType", type), E("EuroMode", euroMode ? "True" : "False"), E("LocalCash", Num(Sum("P"))),
            E("ForeignCash", $"{Num(Math.Round(Sum("F0") * Rate("F0"), 2))}({Num(Sum("F0"))}EUR)"), E("Credit", Num(Sum("N"))),
            Enumerable.Range(1, 8).Select(i => E("Cheque", Num(Sum("O" + i)))),
            Enumerable.Range(1, 8).Select(i => E("CustPayMent", Num(Sum("U" + i)))),
            Enumerable.Range(1, 5).Select(i => E("Currency", Num(Sum("F" + i)))));
    }

    private XElement ReceiptXml(Receipt r)
    {
        string element = r.Kind switch { "NY" => "NYN", "SZ" => "ESN", "S" => "SZN", _ => "VBN" };
        var x = new XElement(element, E("RSR", r.Rsr), E("DTS", Iso(r.At)),
            E("HSH", Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{r.Number}|{Num(r.Total)}|{Iso(r.At)}")))),
            E("BSR", r.No), E("TSZ", TaxNumber));
        if (r.Customer != null)
            x.Add(E("VED", E("ASZ", r.Customer[0]), E("NAM", r.Customer[1]), E("IRS", r.Customer[2]), E("TEL", r.Customer[3]),
                E("KZT", r.Customer[4]), E("KZJ", r.Customer[5]), E("HSZ", r.Customer[6])));
        x.Add(r.Lines.Select(ItemXml), E("SUM", $"ÖSSZESEN: {Num(r.Total)} Ft"), E("RND", "0"),
            E("DRC", r.Payments.Select(p => E("FE", $"{p.Code} {Num(p.Amount)}")), r.Change > 0 ? E("FE", $"VISSZAJÁRÓ {Num(r.Change)}") : null),
            Enumerable.Range(1, 4).Select(i => E("ZQQ", settings.GetValueOrDefault("rtm\t" + i, ""))), E("CPY", ""), E("CNC", ""));
        if (r.Kind is "NY" or "SZ") x.Add(E("NSZ", r.Number), E("CTS", Iso(r.At)));
        if (r.Kind == "SZ") x.Add(E("IID", $"{ApNumber}/{r.Day:D4}/{r.No:D5}"));
        if (r.Kind == "S") x.Add(E("SBS", r.Number), E("SBN", r.Original), E("RSN", r.Reason), E("PCR", r.PaidMode));
        if (r.Kind == "V") x.Add(E("VBS", r.Number), E("VDB", r.Original), E("RSN", r.Reason), E("PCR", r.PaidMode));
        return x;
    }

    private static XElement ItemXml(Line l) =>
        E("ITL", E("NA", l.Name), E("PN", l.Barcode), E("UN", Num(l.Price)), E("QY", Num(l.Qty)), E("IU", l.Unit),
            E("TY", l.Type), E("SU", Num(l.Amount)), E("VC", l.Vat), E("RM", l.Remark1), E("RM", l.Remark2));

    // A discount (negative) or surcharge on the open receipt: a percentage of each VAT category's
    // sales, or a fixed amount on one category (the given one, else the last item's).
    private void Adjust(bool percent, decimal value, string vat)
    {
        var sold = open.Lines.Where(l => l.Type == "").ToList();
        if (sold.Count == 0) throw new DeviceError(WrongState);
        var categories = vat != null ? new[] { vat } : percent ? sold.Select(l => l.Vat).Distinct().ToArray() : new[] { sold[^1].Vat };
        foreach (string c in categories)
        {
            decimal amount = percent ? Math.Round(sold.Where(l => l.Vat == c).Sum(l => l.Amount) * value / 100, 2) : value;
            open.Lines.Add(new Line { Type = value < 0 ? "D" : "I", Name = value < 0 ? "ENGEDMÉNY" : "FELÁR", Vat = c, Price = amount, Qty = 1, Amount = amount });
        }
    }

    private Receipt NewReceipt(string kind)
    {
        var r = new Receipt { Kind = kind, Day = day, No = ++receiptNo, Rsr = ++rsr, At = Now };
        journal.Add(r);
        return r;
    }

    private (string Name, int Password) Operator(int id) => operators.GetValueOrDefault(id, ("", 0));

    // Clerk 0 keeps the logged-in operator; any other clerk needs its password.
    private void Login(int id, int password)
    {
        if (id != 0 && Operator(id).Password != password) throw new DeviceError(BadArgument);
        if (id != 0) clerk = id;
    }

    private decimal Rate(string code) =>
        code == "F0" ? Dec(settings.GetValueOrDefault("rfc\t", "400"))
        : code.Length == 2 && code[0] == 'F' && code[1] - '0' <= currencies.Count ? currencies[code[1] - '1'].Rate : 1;

    private List<Receipt> DaySales() => journal.Where(r => r.Day == day && r.Closed && (r.Kind == "NY" || r.Kind == "SZ")).ToList();

    private static decimal VatOf(Receipt r, string vat) => r.Lines.Where(l => l.Vat == vat).Sum(l => l.Amount);
    private static void Require(bool state) { if (!state) throw new DeviceError(WrongState); }
    private static (string Code, decimal Amount) Cash(string s) => (s.Split(',')[0], Dec(s.Split(',')[1]));
    private static decimal Dec(string s) => decimal.Parse(s.Trim().Replace(',', '.'), NumberStyles.Number, Inv);
    private static string Num(decimal d) => d.ToString("0.####", Inv).Replace('.', ',');
    private static string Date(DateTime d) => d.ToString("yyyy-MM-dd HH:mm", Inv);
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", Inv);
    private static XElement Row(params object[] content) => new("RequestLine", content);
    private static XElement E(string name, params object[] content) => new(name, content);
}
