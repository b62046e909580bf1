/*
 * Wraps the commands of a fiscal receipt device in typed async methods. Each method checks its
 * arguments with Helper, builds a tab-separated command string that starts with a short mnemonic,
 * and sends it through the inherited CommandAsync. Read methods wrap the parsed F-prefixed result
 * in an Entity object. Receipt methods read and update the inherited fisCatStatus flags: opening a
 * sale or invoice receipt allows fiscal text, a sale with non-negative values or a subtotal allows
 * discounts, payment disables discounts, and closing or cancelling clears all three flags. The
 * static BaseInfo is loaded from the model diagnostics by RefreshBaseInfo or Init and is shared by
 * every instance; its SWVersion selects command formats and whether the discount flag is enforced.
 */
using VelleLia.Entity;
using VelleLia.Entity.Results;
using VelleLia.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelleLia.Calls
{
    public class FisCatRequest: FisCatCall
    {
        /// <summary>
        /// Static, so every FisCatRequest sees the same value: refreshing it from one instance
        /// changes the version-dependent branches in DiscountCheck, SaleItem and DisplayFullText
        /// for all instances. It starts as an empty BasicModelData until RefreshBaseInfo or an Init
        /// factory loads real data.
        /// </summary>
        public static BasicModelData BaseInfo { get; protected set; } = new BasicModelData();

        /// <summary>
        /// All four constructors only forward to FisCatCall and do not load BaseInfo; the Init
        /// factories at the end of the class construct an instance and then read the model
        /// diagnostics.
        /// </summary>
        public FisCatRequest() : base() { }
        
        public FisCatRequest(string connectionstring): base(connectionstring) { }

        public FisCatRequest(System.Net.Http.HttpClient client):base(client) { }
        
        public FisCatRequest(string connectionstring, System.Net.Http.HttpClient client):base(connectionstring, client) { }

        //Operator

        public async Task<Entity.Operator> ReadOperator(int id)
        {
            // Operator IDs are accepted in the range 1 to 30; the read command carries only the
            // ID.
            Helper.MinMaxCheck(1, 30, id, "OperatorId");

            return new Entity.Operator(await CommandAsync<FOperator>($"ro\t{id}"));
        }
        /// <summary>
        /// The command sends its fields in the order ID, name, password, which is not the order of
        /// the parameters. With the defaults, an ID alone writes an empty name and password 0.
        /// </summary>
        public async Task WriteOperator(int id, int password = 0, string name = "")
        {
            Helper.MinMaxCheck(1, 30, id, "UserId");
            // The name length, not the name itself, is range-checked, so any name of up to 10
            // characters passes.
            Helper.MinMaxCheck(0, 10, name.Length, "name length");
            Helper.MinMaxCheck(0, 999999999, password, "Password");

            await CommandAsync($"wo\t{id}\t{name}\t{password}");
        }

        /// <summary>
        /// Applies the same three range checks as the parameter overload, taking the values from
        /// the Operator's ClerkID, ClerkName and PassWord, and sends the same command.
        /// </summary>
        public async Task WriteOperator(Entity.Operator input)
        {
            Helper.MinMaxCheck(1, 30, input.ClerkID, "UserId");
            Helper.MinMaxCheck(0, 10, input.ClerkName.Length, "name length");
            Helper.MinMaxCheck(0, 999999999, input.PassWord, "Password");

            await CommandAsync($"wo\t{input.ClerkID}\t{input.ClerkName}\t{input.PassWord}");
        }

        //DevTime

        public async Task<DevTime> ReadDevTime()
        {
            return new Entity.DevTime(await CommandAsync<FDevTime>("rdt"));
        }

        /// <summary>
        /// The date is sent as day-month-two-digit-year, a plus sign, then 24-hour time. For
        /// example, 5 March 2024 at 14:07:09 becomes "05-03-24+14:07:09".
        /// </summary>
        public async Task WriteDevTime(DateTime datetime)
        {
            string dtstring = "dd-MM-yy+HH:mm:ss";
            await CommandAsync("wdt\t" + datetime.ToString(dtstring));
        }

        //FtEuroRate

        public async Task<FtEuroRate> ReadFtEuroRate()
        {
            return new Entity.FtEuroRate(await CommandAsync<FFtEuroRate>("rfc"));
        }

        public async Task WriteFtEuroRate(decimal fteurorate)
        {
            // Accepts rates from 0 to 400000; the value is sent through GetDecimalString, not the
            // WithDot variant used by the discount methods.
            Helper.MinMaxCheck(0, 400000, fteurorate, "EuroExchangeRate");

            await CommandAsync("wfc\t" + fteurorate.GetDecimalString());
        }

        //TailMessage

        public async Task<TailMessage> ReadTailMessage(int lineindex)
        {
            // Tail message lines are numbered 1 to 4, the same range that ReadTailMessages and
            // WriteTailMessages use.
            Helper.MinMaxCheck(1, 4, lineindex, "TailMessageIndex");

            return new TailMessage(await CommandAsync<FTailMessage>($"rtm\t{lineindex}"));
        }

        public async Task<List<TailMessage>> ReadTailMessages()
        {
            List<string> lines = new List<string>();

            for (int i = 1; i <= 4; i++)
            {
                lines.Add($"rtm\t{i}");
            }

            List<FTailMessage> f = await CommandAsync<FTailMessage>(lines);

            List<TailMessage> o = new List<TailMessage>();

            foreach (FTailMessage item in f)
            {
                o.Add(new TailMessage(item));
            }

            return o;
        }

        public async Task WriteTailMessage(int lineindex, string message)
        {
            Helper.MinMaxCheck(1, 4, lineindex, "TailMessageIndex");

            await CommandAsync($"wtm\t{lineindex}\t{message}");
        }

        public async Task WriteTailMessages(List<string> messages)
        {
            Helper.MinMaxCheck(1, 4, messages.Count, "TailMessages list count");

            List<string> lines = new List<string>();

            int index = 1;

            foreach (string item in messages)
            {
                lines.Add($"wtm\t{index}\t{item}");
                index++;
            }

            // All write commands go out in one batched CommandAsync call, not one call per line.
            await CommandAsync(lines);
        }

        //TailSpaceLine

        public async Task<TailSpaceLine> ReadTailSpecialLine()
        {
            return new Entity.TailSpaceLine(await CommandAsync<FTailSpaceLine>("rts"));
        }

        /// <summary>
        /// The tail spacing value is checked against the range 1 to 9.
        /// </summary>
        public async Task WriteTailSpecialLine(int num)
        {
            Helper.MinMaxCheck(1, 9, num, "TailSpace");

            await CommandAsync($"wts\t{num}");
        }

        //PrinterDensity

        public async Task<PrinterDensity> ReadPrinterDensity()
        {
            return new Entity.PrinterDensity(await CommandAsync<FPrinterDensity>("rpd"));
        }

        public async Task WritePrinterDensity(int density)
        {
            // Print density uses the same 1 to 9 range as the tail spacing.
            Helper.MinMaxCheck(1, 9, density, "PrintDensity");

            await CommandAsync($"wpd\t{density}");
        }

        //SubtotalLimit

        public async Task<SubtotalLimit> ReadSubtotalLimit()
        {
            return new Entity.SubtotalLimit(await CommandAsync<FSubtotalLimit>("rsl"));
        }

        public async Task WriteSubtotalLimit(int value)
        {
            // The limit is an integer from 0 to 99999999 and is sent without decimal formatting.
            Helper.MinMaxCheck(0, 99999999, value, "SubtotalLimit");

            await CommandAsync($"wsl\t{value}");
        }

        //CheckOption

        public async Task<Option> ReadCheckData(CheckDataEnum checkoption)
        {
            // The option is sent as its enum's integer value, and the enum value is also passed to
            // the Option entity so the result knows which option it describes.
            return new Entity.Option(await CommandAsync<FOption>($"rcd\t{((int)checkoption).ToString()}"),checkoption);
        }

        /// <summary>
        /// The boolean is sent as "1" for true and "0" for false, after the option's integer value.
        /// </summary>
        public async Task WriteCheckData(CheckDataEnum checkoption, bool value)
        {
            string boolvalue = "0";

            if (value)
            {
                boolvalue = "1";
            }

            await CommandAsync($"wcd\t{((int)checkoption).ToString()}\t{boolvalue}");
        }

        //CustomPaymentName

        public async Task<CustomPaymentName> ReadCustomPaymentName()
        {
            return new Entity.CustomPaymentName(await CommandAsync<FCustomPaymentName>("rcpm"));

        }

        /// <summary>
        /// Refused while fisCatStatus reports an open day, using the same message as the custom
        /// currency write. The names are sent as exactly eight newline-separated slots in one
        /// string.
        /// </summary>
        public async Task WriteCustomPaymentName(List<string> names)
        {
            if (fisCatStatus.IsDayOpened)
            {
                throw new FisCatNotSupportedException("Currency change is only allowed after the current day is closed.");
            }

            int maxlines = 8;
            names = Helper.ListCheck(names);
            // Checks that the list holds between 0 and 8 names.
            Helper.MinMaxCheck(0, maxlines, names.Count, "SubtotalLimit");
            
            char delimitator = '\n';
            string writeablestring = "";

            // A list longer than eight is joined using only its first eight entries.
            if (names.Count > maxlines)
            {

                writeablestring = string.Join($"{delimitator}", names.ToArray(), 0, maxlines);
            }
            else
            {

                writeablestring = string.Join($"{delimitator}", names);

                // Pads with newlines so the string always has eight slots. For three names the
                // join yields two separators and the loop adds five more (i = 3 to 7), giving
                // seven separators. For an empty list the join is empty and the loop starts at 1,
                // adding seven separators for eight empty slots.
                for (int i = Math.Max(names.Count, 1); i < maxlines; i++)
                {
                    writeablestring += delimitator.ToString();
                }
            }

            await CommandAsync("wcpm\t"+ writeablestring);
        }
        
        //WorkingMode

        public async Task<WorkingMode> ReadWorkingMode()
        {
            return new Entity.WorkingMode(await CommandAsync<FWorkingMode>("rssm"));
        }
        
        /// <summary>
        /// The working mode is sent as the enum's integer value.
        /// </summary>
        public async Task WriteWorkingMode(WorkingModeEnum mode)
        {
            await CommandAsync($"wssm\t{((int)mode).ToString()}");
        }
        
        //USBMode
        
        public async Task<UsbMode> ReadUsbMode()
        {
            return new Entity.UsbMode(await CommandAsync<FUsbMode>("rum"));
        }

        public async Task WriteUsbMode(USBModeEnum mode)
        {
            await CommandAsync($"wum\t{((int)mode).ToString()}");
        }

        //Advertisement

        public async Task<Advertisement> ReadAdvertisement()
        {
            return new Entity.Advertisement(await CommandAsync<FAdvertisement>($"radvert"));
        }

        public async Task WriteAdvertisement(DisplayEnum display, string advertisment)
        {
            // The display number and the advertisement text are separated by a newline, not a tab,
            // so the text forms a second line of the command.
            await CommandAsync($"wadvert\t{((int)display).ToString()}\n{advertisment}");
        }

        //XData
        public async Task<RXData> ReadXData(CashFlowTypesEnum type)
        {
            // The cash flow type is sent as its integer value; the result is wrapped as RXData.
            return new Entity.RXData(await CommandAsync<FRXData>($"rxd\t{((int)type).ToString()}"));
        }

        //Status
        public async Task<Status> ReadStatus()
        {
            return new Entity.Status(await CommandAsync<FStatus>("rs"));
        }

        //SaleListNumber

        public async Task<SaleList> ReadSaleList(int listno = 1)
        {
            Helper.MinCheck(1, listno, "SaleListNumber");

            return new Entity.SaleList(await CommandAsync<FSaleList>($"rl\t{listno}"));
        }

        /// <summary>
        /// Unlike ReadSaleList, this sends list number 0 and parses the raw response itself. The
        /// inner XML is trimmed and parsed as an integer, and any content that is not a whole
        /// number gives 0 rather than an exception.
        /// </summary>
        public async Task<int> ReadSaleListCount()
        {
            var response = await CommandAsync("rl\t0");

            string content = XMLMethods.GetInnerXML(response);

            int count;

            bool success = int.TryParse(content.Trim(), out count);

            if (success)
            {
                return count;
            }

            return 0;
        }

        //ChangePaymentMode
        
        public async Task<ChangePayment> ChangePaymentMode(List< CashChange> changetolist, PaymentEnum changefrom)
        {
            // At least one target entry is required after Helper.ListCheck.
            changetolist = Helper.ListCheck(changetolist);
            Helper.MinCheck(1, changetolist.Count, "ChangeToList");
            
            
            string command = "cpmm\t";
            
            // Each target becomes "currencycode,amount" and targets are separated by newlines,
            // then a tab and the source payment's description follow. Two targets thus give
            // "cpmm\tC1,A1\nC2,A2\tFROM".
            command += String.Join("\n", changetolist.Select(x=>string.Format(x.GetCurrencyCode()+","+x.GetAmountString())));

            command += "\t" + changefrom.GetDescriptionString();

            return new Entity.ChangePayment(await CommandAsync<FChangePayment>(command));
        }

        //Discounts

        private void DiscountCheck(DiscountBaseModeEnum mode,decimal value)
        {
            switch (BaseInfo?.SWVersion)
            {
                case "V0006":
                    break;
                case "V0005":
                    if (fisCatStatus.ExtraDataCanUseDiscount == false)
                    {
                        throw new FisCatNotSupportedException("Can't use Discount here in the current version.");
                    }
                    break;
                default:
                    if(fisCatStatus.ExtraDataCanUseDiscount == false)
                    {
                        throw new FisCatNotSupportedException("Can't use Discount here in the current version.");
                    }
                    break;
            }

            // Validates the mode by its hash code against the defined DiscountBaseModeEnum values
            // before the mode is used.
            Helper.EnumCheck<DiscountBaseModeEnum>(mode.GetHashCode());

            // Percent values may have up to four decimal places and are range-checked from 0 to
            // 100. Fixed amounts must be whole numbers and are checked to be 0 or more.
            if (mode == DiscountBaseModeEnum.Percent)
            {
                int decimaltocheck = 4;
                

                Helper.DecimalPlacesCheck(value, decimaltocheck, "DiscountPercentageValue");
                Helper.MinMaxCheck(0, 100, value, "DiscountPercentage");
                
            }
            else
            {
                int decimaltocheck = 0;
                Helper.DecimalPlacesCheck(value, decimaltocheck, "DiscountFixAmountValue");
                Helper.MinCheck(0, value, "DiscountFixAmountValue");
            }
        }

        /// <summary>
        /// The sign of value chooses the direction: positive or zero gives a surcharge, negative
        /// gives a discount. Validation uses the absolute value, so -12.5 percent passes as 12.5
        /// and is sent as a PercentDiscount with "12.5" in dot notation.
        /// </summary>
        public async Task Discount(DiscountBaseModeEnum mode, decimal value, string comment= "")
        {
            DiscountCheck(mode, Math.Abs(value));
            string command;
            string realmode;
            if (mode == DiscountBaseModeEnum.Percent)
            {
                if (value >= 0)
                {
                    realmode = DiscountModeEnum.PercentSurcharge.GetDescriptionString();
                }
                else
                {
                    value = Math.Abs(value);
                    realmode = DiscountModeEnum.PercentDiscount.GetDescriptionString();
                }

                // The comment is appended after a second comma; with the default it is empty and
                // the command ends in a comma.
                command = "d\t" + realmode + "," + value.GetDecimalStringWithDot()+","+comment;

            }
            else
            {
                if (value >= 0)
                {
                    realmode = DiscountModeEnum.FixAmountSurcharge.GetDescriptionString();
                }
                else
                {
                    value = Math.Abs(value);
                    realmode = DiscountModeEnum.FixAmountDiscount.GetDescriptionString();
                }

                command = "d\t" + realmode + "," + value.GetDecimalStringWithDot()+","+comment;
            }

            await CommandAsync(command);
        }

        /// <summary>
        /// Works like Discount, but it uses the Tax variants of the discount modes and adds a
        /// second line holding the VAT category and collector. The category is written by its enum
        /// name, and the collector defaults to "00".
        /// </summary>
        public async Task TaxDiscount(DiscountBaseModeEnum mode, decimal value, VatEnum vatcategory, string comment = "", string collector = "00")
        {
            DiscountCheck(mode, Math.Abs(value));
            Helper.EnumCheck<VatEnum>(vatcategory.GetHashCode());

            // Categories D and Empty are refused even though they pass the enum check.
            if (vatcategory == VatEnum.D || vatcategory == VatEnum.Empty)
            {
                throw new FisCatNotSupportedException("The Vatcategory can't be D or Empty.");
            }
            string command;
            string realmode;
            if (mode == DiscountBaseModeEnum.Percent)
            {
                if (value >= 0)
                {
                    realmode = DiscountModeEnum.TaxPercentSurcharge.GetDescriptionString();
                }
                else
                {
                    value = Math.Abs(value);
                    realmode = DiscountModeEnum.TaxPercentDiscount.GetDescriptionString();
                }
                  

                command = $"d\t{realmode},{value.GetDecimalStringWithDot()},{comment}\n{vatcategory},{collector}";
            }
            else
            {
                if (value >= 0)
                {
                    realmode = DiscountModeEnum.TaxFixAmountSurcharge.GetDescriptionString();
                }
                else
                {
                    value = Math.Abs(value);
                    realmode = DiscountModeEnum.TaxFixAmountDiscount.GetDescriptionString();
                }

                command = $"d\t{realmode},{value.GetDecimalStringWithDot()},{comment}\n{vatcategory},{collector}";
            }

            await CommandAsync(command);
        }

        

        //OpenDrawer

        public async Task OpenDrawer()
        {
            await CommandAsync("od");
        }

        //CancelSalesPosition

        public async Task CancelLastItem()
        {
            await CommandAsync("ec");
        }

        //ModelDiagn

        public async Task<ModelDiagn> ReadModelDiagn()
        {
            return new Entity.ModelDiagn(await CommandAsync<FModelDiagn>("rd"));
        }

        //OpenNonFiscal

        public async Task<OpenNonFiscal> OpenNonFiscal()
        {
            return new Entity.OpenNonFiscal(await CommandAsync<FOpenNonFiscal>($"onfr"));
        }

        //PrintNonFiscalText
        
        public async Task PrintNonFiscalText(TextLine line)
        {
            // The format character and the text are separated by a newline. The list overload
            // instead uses each line's GetLinetextWithFormatCharacter and joins lines with
            // newlines.
            await CommandAsync($"pnft\t{line.GetFormatCharacter()}\n{line.linetext}");
        }

        public async Task PrintNonFiscalText(List<TextLine> lines)
        {
            lines = Helper.ListCheck(lines);

            string command = "pnft\t";

            command += String.Join("\n", lines.Select(x => x.GetLinetextWithFormatCharacter()));

            await CommandAsync(command);
        }

        //CloseNonFiscal
        public async Task<CloseNonFiscal> CloseNonFiscal()
        {
            return new Entity.CloseNonFiscal(await CommandAsync<FCloseNonFiscal>($"cnfr"));
        }


        //UserLogin
        public async Task UserLogin(int id, int pw)
        {
            // Only ID and password are set here, so the login check and command use no operator
            // name. The operator returned by Helper.OperatorDataCheck, not the one built here,
            // supplies the values sent.
            Operator usertocheck = new Operator() { ClerkID=id,PassWord=pw};

            Operator user = Helper.OperatorDataCheck(usertocheck);

            await CommandAsync($"ul\t{user.ClerkID}\t{user.PassWord}");
        }

        public async Task UserLogin(Operator user)
        {
            user = Helper.OperatorDataCheck(user);

            await CommandAsync($"ul\t{user.ClerkID}\t{user.PassWord}");
        }

        /// <summary>
        /// PreConditions startedSelftest, startedWelcomeText, isnotrestarted, notopenday, setoperator, notprintnovoids, isfiscalkopencommandOK
        /// PostConditions isdayopen, 
        /// </summary>

        public async Task<OpenFiscalDay> FiscalOpenDay(List<CashChange> cashes = null, bool iseuromode = false)
        {
            // The optional "R" field is added only in euro mode. The cash amounts use
            // GetFullString joined by "|". With no cashes, the command ends after "fod\t" or
            // "fod\tR\t".
            string command = "fod\t";

            if (iseuromode) command += "R\t";

            if (cashes != null) command += String.Join("|", cashes.Select(x => x.GetFullString()));

            return new Entity.OpenFiscalDay(await CommandAsync<FOpenFiscalDay>(command));
        }

        /// <summary>
        /// PreConditions startedSelftest, startedWelcomeText, isnotrestarted, dayopen, setoperator, notprintnovoids, isfiscalkopencommandOK
        /// </summary>

        public async Task<OpenFiscalReceipt> OpenFiscalReceipt(Entity.Operator user = null, bool isexternalpowerok = true)
        {

            // The operator returned by Helper.OperatorDataCheck replaces the argument, including
            // the null default, and supplies the ID and password sent.
            user = Helper.OperatorDataCheck(user);

            // The flag is inverted for the wire: "0" means external power is OK and "1" means it
            // is not. The trailing tab leaves the receipt-type field empty, where invoice receipts
            // send "I" and bottle refunds send "R".
            string externalpower = isexternalpowerok ? "0" : "1";

            Entity.Results.FOpenFiscalReceipt r = await CommandAsync<Entity.Results.FOpenFiscalReceipt>($"ofr\t{user.ClerkID}\t{user.PassWord}\t{externalpower}\t");

            // The "NY" suffix pairs with the parameterless CloseFiscalReceipt, which also passes
            // "NY".
            OpenFiscalReceipt output = new OpenFiscalReceipt(r, "NY");

            // Set only after the command returns, which allows PrintFiscalText for the rest of
            // this receipt; it is cleared again by CloseFiscalReceipt or CancelFiscalReceipt.
            fisCatStatus.ExtraDataCanUsePFT = true;
            return output;
        }

        /// <summary>
        /// PreConditions startedSelftest, startedWelcomeText, isnotrestarted, dayopen, setoperator, notprintnovoids, isfiscalkopencommandOK
        /// </summary>

        public async Task<OpenFiscalReceipt> OpenInvoiceReceipt(Entity.Operator user = null, Entity.Customer customer = null, bool isexternalpowerok = true)
        {
            // A missing customer is replaced by an empty Customer before Helper.CustomerCheck
            // runs, so the check always receives an object.
            if(customer == null)
            {
                customer = new Entity.Customer();
            }

            user = Helper.OperatorDataCheck(user);

            Helper.CustomerCheck(customer);

            string externalpower = isexternalpowerok ? "0" : "1";

            // Same layout as OpenFiscalReceipt, with type "I" and the customer's CustomerString
            // appended. The "SZ" suffix matches CloseInvoiceReceipt.
            var r = await CommandAsync<Entity.Results.FOpenFiscalReceipt>($"ofr\t{user.ClerkID}\t{user.PassWord}\t{externalpower}\tI\t{customer.CustomerString()}");

            OpenFiscalReceipt output = new OpenFiscalReceipt(r, "SZ");

            fisCatStatus.ExtraDataCanUsePFT = true;
            return output;
        }

        /// <summary>
        /// PreConditions startedSelftest, startedWelcomeText, isnotrestarted, dayopen, setoperator, notprintnovoids, isfiscalkopencommandOK
        /// </summary>

        public async Task<OpenFiscalReceipt> OpenBottleRefundReceipt(Entity.Operator user = null, RefundReasonEnum refundReason = RefundReasonEnum.Other, bool isexternalpowerok = true)
        {
            user = Helper.OperatorDataCheck(user);

            string externalpower = isexternalpowerok ? "0" : "1";

            // Type "R" is followed by the refund reason's hash code. This method sets
            // ExtraDataIsVoidRefundOpen instead of the fiscal text flag, so SubTotal refuses
            // discounts and Payment is refused until the receipt is closed or cancelled.
            var r = await CommandAsync<FOpenFiscalReceipt>($"ofr\t{user.ClerkID}\t{user.PassWord}\t{externalpower}\tR\t{refundReason.GetHashCode()}");

            OpenFiscalReceipt output = new OpenFiscalReceipt(r, "V");

            fisCatStatus.ExtraDataIsVoidRefundOpen = true;
            
            return output;
        }

        /// <summary>
        /// PreConditions isdayopen, isreceiptopen, 
        /// PostConditions isreceiptnotopen
        /// </summary>

        public async Task<ReceiptBase> CloseFiscalReceipt(string suffix)
        {
            ReceiptBase closeFiscalReceipt = new ReceiptBase(await CommandAsync<FCloseReceipt>($"cfr"), suffix);
            fisCatStatus.ExtraDataIsVoidRefundOpen = false;
            fisCatStatus.ExtraDataCanUsePFT = false;
            fisCatStatus.ExtraDataCanUseDiscount = false;
            return closeFiscalReceipt;
        }
        
        /// <summary>
        /// The overloads pair with the open methods' suffixes: "NY" for plain receipts, "SZ" for
        /// invoices and "V" for bottle refunds. CloseVoidReceipt passes "S".
        /// </summary>
        public async Task<ReceiptBase> CloseFiscalReceipt()
        {
            return await CloseFiscalReceipt("NY");
        }

        public async Task<ReceiptBase> CloseInvoiceReceipt()
        {
            return await CloseFiscalReceipt("SZ");
        }
        
        public async Task<ReceiptBase> CloseRefundReceipt()
        {
            return await CloseFiscalReceipt("V");
        }
        
        public async Task<ReceiptBase> CloseVoidReceipt()
        {
            return await CloseFiscalReceipt("S");
        }

        //SaleItem

        public async Task SaleItem(SaleItem item,decimal quantity, decimal discount = 0, string uniqid = "",DiscountBaseModeEnum baseModeEnum = DiscountBaseModeEnum.Percent)
        {
            // Decimal place limits: quantity up to 3, discount up to 2, unit price up to 4.
            int saleqdecimalCount = 3;

            int discountdecimalcount = 2;

            int unitpricedecimalcount = 4;

            // Only "V0006" keeps the caller's discount mode; on "V0005" and on any other or
            // missing version the mode is forced to Percent.
            switch (BaseInfo?.SWVersion)
            {
                case "V0006":
                    break;
                case "V0005":
                    baseModeEnum = DiscountBaseModeEnum.Percent;
                    break;
                default:
                    baseModeEnum = DiscountBaseModeEnum.Percent;
                    break;
            }

            // A zero discount skips DiscountCheck, so on older versions a plain sale goes through
            // even when the discount flag is off. A non-zero discount is checked as given, not by
            // absolute value, against the ranges of the chosen mode.
            if(discount != 0)
            {
                DiscountCheck(baseModeEnum,discount);
                Helper.DecimalPlacesCheck(discount, discountdecimalcount, "Discount");
            }
            
            Helper.HasValue(item, "SaleItem");
            Helper.DecimalPlacesCheck(quantity,saleqdecimalCount, "SaleQuantity");
            Helper.DecimalPlacesCheck(item.UnitPrice, unitpricedecimalcount, "ItemUnitPrice");

            // Ampersands in the name are replaced by "%26", and the replaced name is assigned back
            // to item.ItemName.
            item.ItemName = item.ItemName.Replace("&","%26");

            string command;

            // Both branches send the same fields; the Percent branch only appends "%" to the
            // discount. A null Collector is sent as "00".
            if (baseModeEnum == DiscountBaseModeEnum.Percent)
            {
                
                command = $"sbt\t{uniqid}\t{item.ItemName}\t{item.FisCatComment}\t{item.MeasureCode}\t" +
                    $"{item.Comment}\t{item.BarCode}\t{item.VatCategory}\t{item.Collector??"00"}\t{item.UnitPrice.GetDecimalString()}\t{quantity.GetDecimalString()}\t" +
                    $"{discount.GetDecimalString()}%";

            }
            else
            {


                command = $"sbt\t{uniqid}\t{item.ItemName}\t{item.FisCatComment}\t{item.MeasureCode}\t" +
                    $"{item.Comment}\t{item.BarCode}\t{item.VatCategory}\t{item.Collector ?? "00"}\t{item.UnitPrice.GetDecimalString()}\t{quantity.GetDecimalString()}\t" +
                    $"{discount.GetDecimalString()}";
            }

            await CommandAsync(command);

            // After the sale, discounts are allowed only when both quantity and unit price are
            // non-negative. A refund line with quantity -2 or a negative price sets the flag to
            // false, so a later Discount on versions other than "V0006" is refused.
            if (quantity >= 0 && item.UnitPrice >=0)
            {
                fisCatStatus.ExtraDataCanUseDiscount = true;
            }
            else
            {
                fisCatStatus.ExtraDataCanUseDiscount = false;
            }
        }

        /// <summary>
        /// Postconditions saleswerenotfordiscount
        /// </summary>

        public async Task VoidSaleItem(SaleItem item, decimal quantity,string uniqid = "")
        {
            // Sells the item's GetVoidVersion with a zero discount and the default Percent mode,
            // so the discount flag follows the void item's price and the given quantity.
            Helper.HasValue(item, "SaleItem");

            await SaleItem(item.GetVoidVersion(), quantity, 0,uniqid);
        }

        public async Task RefundSaleItem(SaleItem item, decimal quantity, string uniqid = "")
        {
            


            // Negates the quantity, so 3 is sold as -3, which always leaves
            // ExtraDataCanUseDiscount false after the sale.
            await SaleItem(item, -quantity, 0, uniqid);
        }


        //SubTotal
        /// <summary>
        /// PreConditions isdayopen, isreceiptopen,
        /// Postconditions sales for discount.
        /// </summary>

        public async Task<SubTotal> SubTotal(bool printsubtotal = true, bool displaysubtotal = true, decimal discount = 0)
        {
            // On a void or refund receipt only a zero discount is allowed here; any non-zero value
            // is refused before a command is sent.
            if (fisCatStatus.ExtraDataIsVoidRefundOpen)
            {
                if (discount != 0)
                {
                    throw new FisCatNotSupportedException("In current version PrintFiscalText and Discounts is not usable on CustomRefund or CustomVoid receipts. ");
                }
            }

            // The print and display options are sent as the words "true" and "false", not as "1"
            // or "0", and the discount uses dot notation.
            string print = printsubtotal?"true":"false";

            string display = displaysubtotal?"true" : "false";

            SubTotal r = new Entity.SubTotal(await CommandAsync<FSubTotal>($"st\t" + $"{print}\t{display}\t{discount.GetDecimalStringWithDot()}"));

            // Set after every successful subtotal, so discounts become possible even after a
            // refund line cleared the flag.
            fisCatStatus.ExtraDataCanUseDiscount = true;

            return r;
        }

        //PrintFiscalText
        /// <summary>
        /// PreConditions isdayopen, isreceiptopen, durringsalesoperation, ispaymentnotdone, printstringnotexceed42, subtotalnotcalled,
        /// </summary>

        public async Task PrintFiscalText(TextLine line)
        {
            // Refused unless a sale or invoice receipt was opened since the last close or cancel,
            // because only OpenFiscalReceipt and OpenInvoiceReceipt set ExtraDataCanUsePFT.
            line = Helper.NullCheck(line);
            if (fisCatStatus.ExtraDataCanUsePFT == false)
            {
                throw new FisCatNotSupportedException("Can't use PrintFiscalText here in the current version.");
            }

            await CommandAsync($"pft\t{line.GetFormatCharacter()}\n{line.linetext}");
        }

        public async Task PrintFiscalText(List<TextLine> lines)
        {
            lines = Helper.ListCheck(lines);

            if (fisCatStatus.ExtraDataCanUsePFT == false)
            {
                throw new FisCatNotSupportedException("Can't use PrintFiscalText here in the current version.");
            }

            string command = "pft\t";

            command += String.Join("\n", lines.Select(x => x.GetLinetextWithFormatCharacter()));

            await CommandAsync(command);
        }

        //Payment
        /// <summary>
        /// PreConditions isdayopen, isreceiptopen, salesmissing, paymentsmissing, discountsmissing, printstringnotexceed42, canampmdonthismethod,
        /// PostConditions cantdiscountnow
        /// </summary>

        public async Task<Payment> Payment(CashChange payment, string Line1 = null, string Line2 = null)
        {
            // Refused on receipts marked as void or refund, whether the mark came from
            // OpenBottleRefundReceipt or from a void or refund whose AP number differed from
            // BaseInfo.
            if (fisCatStatus.ExtraDataIsVoidRefundOpen)
            {
                throw new FisCatNotSupportedException("There is no payment in void or refund receipt. ");
            }

            Helper.HasValue(payment, "Payment");

            // A null Line1 or Line2 is concatenated as an empty string, so the command keeps all
            // four tab-separated fields.
            Payment output = new Entity.Payment(await CommandAsync<FPayment>($"pmt\t" + Line1
                + "\t" + Line2
                + "\t" + payment.GetCurrencyCode()
                + "\t" + payment.GetAmountString()));

            // After a payment, Discount on versions other than "V0006" is refused until a later
            // SaleItem or SubTotal sets the flag again.
            fisCatStatus.ExtraDataCanUseDiscount = false;
            
            return output;

        }

        //CancelFiscalReceipt
        /// <summary>
        /// PreConditions isdayopen, isreceiptopen,
        /// PostConditions isreceiptnotopen, salesmissing, paymentsmissing, discountsmissing, cantdiscountnow, printpftnotwork, subtotalnotcalled
        /// </summary>

        public async Task CancelFiscalReceipt()
        {
            // The flags are cleared only after the cancel command's await completes without an
            // exception.
            await CommandAsync("celfr");
            fisCatStatus.ExtraDataIsVoidRefundOpen = false;
            fisCatStatus.ExtraDataCanUseDiscount = false;
            fisCatStatus.ExtraDataCanUsePFT = false;
        }

        //CashIn

        public async Task<ReceiptBase> CashIn(CashInReasonEnum reason, List<CashChange> changes,
            CopyCountEnum copy = CopyCountEnum.CopyCount1
            )
        {
            // Each amount is checked to be 0 or more. When the entry's IsAmountOk returns false,
            // the amount must be a whole number; otherwise up to two decimal places are allowed.
            changes = Helper.ListCheck(changes);
            foreach (var item in changes)
            {
                string description = $"{item.Currency} amount";

                Helper.MinCheck(0, item.Amount, description);
                if (item.IsAmountOk() == false)
                {
                    Helper.DecimalPlacesCheck(item.Amount, 0, description);
                }
                else
                {
                    Helper.DecimalPlacesCheck(item.Amount, 2, description);
                }
            }


            // The reason is sent by its hash code. Entries are "currencycode,amount" joined by
            // "|", and "|COPY1" is appended only for CopyCount1, so any other copy setting adds
            // nothing.
            string command = $"ra\t{reason.GetHashCode()}\t";

            command += String.Join("|", changes.Select(x => string.Format(x.GetCurrencyCode() + "," + x.GetAmountString())));

            if (copy == CopyCountEnum.CopyCount1)
            {
                command += "|COPY1";
            }

            return new ReceiptBase(await CommandAsync<FRaisAmountResult>(command));
        }

        //CashOut

        public async Task<ReceiptBase> CashOut(CashOutReasonEnum reason, List<CashChange> changes, 
            CopyCountEnum copy = CopyCountEnum.CopyCount1)
        {
            // Uses the same amount validation as CashIn, but entries are written with
            // GetFullString instead of code and amount.
            changes = Helper.ListCheck(changes);
            foreach (var item in changes)
            {
                string description = $"{item.Currency} amount";

                Helper.MinCheck(0, item.Amount, description);
                if (item.IsAmountOk() == false)
                {
                    Helper.DecimalPlacesCheck(item.Amount, 0, description);
                }
                else
                {
                    Helper.DecimalPlacesCheck(item.Amount, 2, description);
                }
            }
            string command = $"po\t{reason.GetHashCode()}\t";
            command += String.Join("|", changes.Select(x => x.GetFullString()));

            if (copy == CopyCountEnum.CopyCount1)
            {
                command += "|COPY1";
            }

            return new ReceiptBase(await CommandAsync<FPaidOutResult>(command));
        }

        //RollPaper

        public async Task RollPaper(int linenumber, RollOptionEnum rollOption)
        {
            // The line count is checked against the range 0 to 99, and the roll option is sent by
            // its hash code.
            Helper.MinMaxCheck(0, 99, linenumber, "linenumber");

            await CommandAsync($"rp\t{linenumber}\t{rollOption.GetHashCode()}");
        }

        //CutOff

        public async Task CutOff()
        {
            await CommandAsync("co");
        }

        //PrintFiscalMemoryDetailReport

        public async Task PrintFiscalMemoryDetailReportByZcount(int fromzcount, int tozcount)
        {
            // Both Z counts must be at least 1; nothing here requires the start to come before the
            // end.
            Helper.MinCheck(1, fromzcount, "(from)Zcount");
            Helper.MinCheck(1, tozcount, "(to)Zcount");

            await CommandAsync($"pfdrn\t{fromzcount}\t{tozcount}");
        }

        /// <summary>
        /// Both dates must lie between 1 January 2000 and 31 December 2099, a range in which each
        /// two-digit year of ddMMyy maps to one year. Unlike the Z count variant, this returns the
        /// raw response.
        /// </summary>
        public async Task<object> PrintFiscalMemoryDetailReportByDate(DateTime from, DateTime to)
        {
            DateTime minDate = new DateTime(2000, 1, 1);
            DateTime maxDate = new DateTime(2099, 12, 31);

            string format = "ddMMyy";

            Helper.MinMaxCheck(minDate, maxDate, from, "(from)Date");
            Helper.MinMaxCheck(minDate, maxDate, to, "(to)Date");



            string fromdate = from.ToString(format);
            string todate = to.ToString(format);

            return await CommandAsync("pfdrd\t" + fromdate + "\t" + todate);
        }

        public async Task<object> PrintFiscalMemoryShortReportByZcount(int fromzcount, int tozcount)
        {
            Helper.MinCheck(1, fromzcount, "(from)Zcount");
            Helper.MinCheck(1, tozcount, "(to)Zcount");

            return await CommandAsync($"pfsrn\t{fromzcount}\t{tozcount}");
        }

        /// <summary>
        /// Same date checks and ddMMyy format as the detail report by date, using the short report
        /// command.
        /// </summary>
        public async Task<object> PrintFiscalMemoryShortReportByDate(DateTime from, DateTime to)
        {
            DateTime minDate = new DateTime(2000, 1, 1);
            DateTime maxDate = new DateTime(2099, 12, 31);

            string format = "ddMMyy";

            Helper.MinMaxCheck(minDate, maxDate, from, "(from)Date");
            Helper.MinMaxCheck(minDate, maxDate, to, "(to)Date");



            string fromdate = from.ToString(format);
            string todate = to.ToString(format);

            return await CommandAsync("pfsrd\t" + fromdate + "\t" + todate);
        }
        
        //PrintGeneralReport

        public async Task PrintGeneralReport(GeneralRiportTypesEnum ReportMode)
        {
            // The first field is always 1, and the report mode follows as its hash code.
            await CommandAsync($"pgr\t1\t{ReportMode.GetHashCode()}");
        }

        /// <summary>
        /// Closes the day by printing the CloseDay general report; it sends no other command and
        /// does not change fisCatStatus.
        /// </summary>
        public async Task CloseDay()
        {
            await PrintGeneralReport(GeneralRiportTypesEnum.CloseDay);
        }

        //PrintDiagnInfo

        public async Task PrintDiagnInfo(DiagnInfoEnum Option)
        {
            await CommandAsync($"pdi\t{Option.GetHashCode()}");
        }

        //PrintParametersSetting

        public async Task PrintParametersSetting()
        {
            await CommandAsync($"pps");
        }
        //PrintCustomData_BarCode
        public async Task<object> PrintCustomData_BarCode(BarcodeTypeEnum type, string text)
        {
            // Option "C" selects the barcode form of the custom data command; the barcode type's
            // description and the text are separated by a comma.
            string option = "C";

            return await CommandAsync("pcd\t" + option + "\t" + type.GetDescriptionString() + "," + text);
        }

        //PrintCustomData_TailMessage
        public async Task PrintCustomData_TailMessage(List<TextLine> lines)
        {
            // At most 16 lines are allowed. Lines are sent with type "T" and joined by newlines,
            // each carrying its own format character.
            lines = Helper.ListCheck(lines);

            int maxlinescount = 16;
            string type = "T";
            string command = "";

            Helper.MaxCheck(maxlinescount, lines.Count, "LineNumer");

            command += "pcd\t" + type + "\t" + String.Join("\n", lines.Select(x => x.GetLinetextWithFormatCharacter()));
            
            await CommandAsync(command??"");
        }

        //ClearDisplay

        public async Task ClearDisplay()
        {
            await CommandAsync("clr");
        }
        //ShowDateTime

        public async Task ShowDateTime()
        {
            await CommandAsync("sdt");
        }

        /// <summary>
        /// Update, Restart, UpdateSW and the test methods below send a fixed mnemonic with no
        /// arguments and ignore the response.
        /// </summary>
        public async Task Update()
        {
            await CommandAsync("u");
        }

        public async Task Restart()
        {
            await CommandAsync("r");
        }

        //ReadReceipt

        internal async Task<object> ReadReceipt(ReceiptModeEnum receiptmode, int zcount, int receiptnum)
        {
            // Returns the raw response for any receipt mode. The public readers below send the
            // same command but parse the result as FReadReceiptResult.
            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, receiptnum, "ReceiptNumber");

            return await CommandAsync($"rfr\t{receiptmode.GetHashCode()}\t{zcount}\t{receiptnum}");
        }

        public async Task<ReadReceiptInvoice> ReadInvoiceReceipt(int zcount, int receiptnum)
        {
            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, receiptnum, "ReceiptNumber");

            // Invoices are read with the Sale mode, and the invoice part of the result is
            // returned; ReadFiscalReceipt sends the same command but returns the fiscal part.
            ReceiptModeEnum receiptMode = ReceiptModeEnum.Sale;

            FReadReceiptResult o = await CommandAsync<FReadReceiptResult>($"rfr\t{receiptMode.GetHashCode()}\t{zcount}\t{receiptnum}");


            return new ReadReceiptInvoice(o.Content.Invoice);

        }

        public async Task<ReadReceiptSale> ReadFiscalReceipt(int zcount, int receiptnum)
        {
            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, receiptnum, "ReceiptNumber");

            ReceiptModeEnum receiptMode = ReceiptModeEnum.Sale;

            FReadReceiptResult o = await CommandAsync<FReadReceiptResult>($"rfr\t{receiptMode.GetHashCode()}\t{zcount}\t{receiptnum}");


            // The Fiscal content is cast to FReadReceiptSale, so a fiscal part of another type
            // would fail here.
            return new ReadReceiptSale((FReadReceiptSale)o.Content.Fiscal);

        }

        public async Task<ReadReceiptSaleAny> ReadSaleReceipt(int zcount, int receiptnum)
        {
            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, receiptnum, "ReceiptNumber");

            ReceiptModeEnum receiptMode = ReceiptModeEnum.Sale;

            FReadReceiptResult result = await CommandAsync<FReadReceiptResult>($"rfr\t{receiptMode.GetHashCode()}\t{zcount}\t{receiptnum}");

            ReadReceiptSaleAny saleReceipt = null;

            // The invoice content is preferred when both are present. saleReceipt stays null when
            // the receipt has neither invoice nor fiscal content.
            if (result.Content.Invoice!= null)
            {
                saleReceipt = new ReadReceiptSaleAny(result.Content.Invoice);
            }
            else if(result.Content.Fiscal!=null)
            {
                saleReceipt = new ReadReceiptSaleAny(result.Content.Fiscal);
            }

            return saleReceipt;

        }

        public async Task<ReadReceiptRefund> ReadRefundReceipt(int zcount, int receiptnum)
        {
            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, receiptnum, "ReceiptNumber");

            // Refunds use the Return mode and void receipts the Void mode; each returns only the
            // matching part of the result.
            ReceiptModeEnum receiptMode = ReceiptModeEnum.Return;

            FReadReceiptResult o = await CommandAsync<FReadReceiptResult>($"rfr\t{receiptMode.GetHashCode()}\t{zcount}\t{receiptnum}");

            return new ReadReceiptRefund(o.Content.Refund);

        }

        public async Task<ReadReceiptVoid> ReadVoidReceipt(int zcount, int receiptnum)
        {
            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, receiptnum, "ReceiptNumber");

            ReceiptModeEnum receiptMode = ReceiptModeEnum.Void;

            FReadReceiptResult o = await CommandAsync<FReadReceiptResult>($"rfr\t{receiptMode.GetHashCode()}\t{zcount}\t{receiptnum}");

            return new ReadReceiptVoid(o.Content.Void);

        }

        public async Task<ReceiptBase> VoidFiscalReceipt(
            string apnumber,
            DateTime date,
            OriginalReceiptTypeEnum origreceipttype,
            int zcount,
            int recno,
            VoidReasonEnum reason,
            Customer customer,
            PaymentEnum paidmode = PaymentEnum.LocalCash
            )
        {
            customer = Helper.NullCheck(customer);


            // The original receipt date is sent as yyMMdd. For example, 9 November 2023 becomes
            // "231109".
            string format = "yyMMdd";

            string date_to_call = date.ToString(format);

            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, recno, "ReceiptNumber");
            string command = $"sfr\t{apnumber}\t{date_to_call}" +
                $"\t{origreceipttype.GetDescriptionString()}" +
                $"\t{zcount}\t{recno}\t{reason.GetHashCode()}" +
                "\t" + customer.CustomerString() + "\t" + paidmode.GetDescriptionString();

           

            ReceiptBase r = new ReceiptBase(await CommandAsync<FCloseReceipt>(command));

            // The AP numbers are compared without case or surrounding spaces. When the given
            // number differs from BaseInfo's, the receipt is marked as void/refund, which blocks
            // Payment and non-zero SubTotal discounts until a close or cancel clears the mark.
            if (FisCatRequest.BaseInfo.ApNumber.ToLower().Trim() != apnumber.ToLower().Trim())
            {
                fisCatStatus.ExtraDataIsVoidRefundOpen = true;
            }

            return r;
        }

        /// <summary>
        /// Builds the same fields as VoidFiscalReceipt with the "sar" mnemonic instead of "sfr",
        /// and applies the same AP number comparison afterwards.
        /// </summary>
        public async Task<ReceiptBase> CustomVoidFiscalReceipt(
            string apnumber,
            DateTime date,
            OriginalReceiptTypeEnum origreceipttype,
            int zcount,
            int recno,
            VoidReasonEnum reason,
            Customer customer,
            PaymentEnum paidmode = PaymentEnum.LocalCash
            )
        {
            customer = Helper.NullCheck(customer);


            string format = "yyMMdd";

            string date_to_call = date.ToString(format);

            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, recno, "ReceiptNumber");
            string command = $"sar\t{apnumber}\t{date_to_call}" +
                $"\t{origreceipttype.GetDescriptionString()}" +
                $"\t{zcount}\t{recno}\t{reason.GetHashCode()}" +
                "\t" + customer.CustomerString() + "\t" + paidmode.GetDescriptionString();

            ReceiptBase r = new ReceiptBase(await CommandAsync<FCloseReceipt>(command));

            if (FisCatRequest.BaseInfo.ApNumber.ToLower().Trim() != apnumber.ToLower().Trim())
            {
                fisCatStatus.ExtraDataIsVoidRefundOpen = true;
            }

            return r;
        }

        public async Task<ReceiptBase> RefundFiscalReceipt(
            string apnumber,
            DateTime date,
            int zcount,
            int recno,
            RefundReasonEnum reason,
            Customer customer,
            List<RefundItem> refitems,
            OriginalReceiptTypeEnum origreceipttype = OriginalReceiptTypeEnum.FiscalReceipt,
            PaymentEnum paidmode = PaymentEnum.LocalCash
            )
        {
            customer = Helper.NullCheck(customer);
            // Each refund quantity may have up to three decimal places. The items are written with
            // their ToString and joined by commas as the last field of the command.
            refitems = Helper.ListCheck(refitems);

            foreach (RefundItem item in refitems)
            {
                string description = "refitemqty";
                Helper.DecimalPlacesCheck(item.Qty, 3, description);
            }

            string format = "yyMMdd";

            string date_to_call = date.ToString(format);

            Helper.MinCheck(1, zcount, "Zcount");
            Helper.MinCheck(1, recno, "ReceiptNumber");
            string command = $"bbr\t{apnumber}\t{date_to_call}" +
                $"\t{origreceipttype.GetDescriptionString()}" +
                $"\t{zcount}\t{recno}\t{reason.GetHashCode()}" +
                $"\t{customer}\t{paidmode.GetDescriptionString()}" +
                $"\t{String.Join(",", refitems.Select(x=>x.ToString()))}";

            

            // The result carries the "V" suffix, the same one used by OpenBottleRefundReceipt and
            // CloseRefundReceipt.
            ReceiptBase r = new ReceiptBase(await CommandAsync<FCloseReceipt>(command), "V");

            if (FisCatRequest.BaseInfo.ApNumber.ToLower().Trim() != apnumber.ToLower().Trim())
            {
                fisCatStatus.ExtraDataIsVoidRefundOpen = true;
            }

            return r;
        }

        public async Task<ReceiptBase> RefundFiscalReceipt(
            string apnumber,
            DateTime date,
            int zcount,
            int recno,
            RefundReasonEnum reason,
            Customer customer,
            OriginalReceiptTypeEnum origreceipttype = OriginalReceiptTypeEnum.FiscalReceipt,
            PaymentEnum paidmode = PaymentEnum.LocalCash)
        {
            // Passes null as the item list, which then goes through Helper.ListCheck like any
            // caller's list.
            return await RefundFiscalReceipt(apnumber, date, zcount, recno, reason, customer, null, origreceipttype, paidmode);
        }

        //ReadServiceDate

        public async Task<ServiceDate> ReadServiceDate()
        {
            return new ServiceDate(await CommandAsync<FServiceDate>("rsd"));
        }

        //PrintServiceReport

        public async Task PrintServiceReport()
        {
            await CommandAsync($"psr\t1");
        }

        //PrintServiceYearlyReport

        public async Task PrintServiceYearlyReport()
        {
            await CommandAsync("psyr\t1");
        }

        //PrintCurrentDayEJReport

        public async Task PrintCurrentDayEJReport()
        {
            await CommandAsync("pcdej\t1");
        }

        //PrintBeforeDayEJReport

        public async Task PrintBeforeDayEJReport()
        {
            await CommandAsync("pbdej\t1");
        }

        //PrintDateToDateEJReport

        public async Task PrintDateToDateEJReport(List<ReportReceiptTypeEnum> receipttypes, DateTime fromdatetime, DateTime todatetime)
        {
            // The receipt types are summed once each through Distinct, so repeating a type does
            // not change the value. For example, types with values 1 and 4 give 5. A sum of 0
            // returns without sending anything.
            Helper.HasValue(receipttypes,"ReceiptTypes");
            Helper.DateTimeCheck(fromdatetime, "FromDate");
            Helper.DateTimeCheck(todatetime, "ToDate");

            int receipttypesasnumbers = 0;

            foreach (var item in receipttypes.Distinct())
            {
                receipttypesasnumbers += item.GetHashCode();
            }

            if (receipttypesasnumbers == 0) return;

            // The two yyMMddHHmm stamps are concatenated with no separator. From 2 January 2024
            // 08:30 to the same day 17:45 gives "24010208302401021745".
            string format = "yyMMddHHmm";

            string fromdate = fromdatetime.ToString(format);
            string todate = todatetime.ToString(format);
            
            await CommandAsync($"pdtdejd\t1\t{receipttypesasnumbers}\t{fromdate}{todate}");
        }

        //PrintZToZEJReport

        public async Task PrintZToZEJReport(List<ReportReceiptTypeEnum> receipttypes,int from,int to)
        {
            Helper.HasValue(receipttypes, "ReceiptTypes");
            int receiptypesasnumber = 0;

            Helper.MinCheck(1, from, "FromZcount");
            Helper.MinCheck(1, to, "ToZcount");

            foreach (ReportReceiptTypeEnum item in receipttypes.Distinct())
            {
                receiptypesasnumber += item.GetHashCode();
            }

            if (receiptypesasnumber == 0) return;

            // Both Z counts are left-padded to four digits and concatenated, so from 3 to 12
            // becomes "00030012". PadLeft only pads, so counts of five or more digits make the
            // field longer.
            string command = $"pztzejd\t1\t{receiptypesasnumber}\t{from.ToString().PadLeft(4,'0')}{to.ToString().PadLeft(4,'0')}";
            
            await CommandAsync(command);
        }

        //PrintZReceiptEJReport

        public async Task PrintZReceiptEJReport(ReceiptModeEnum receipttype,int zcount,int receiptnumber)
        {
            Helper.MinCheck(1, zcount, "Zcount");

            // The Z count is padded to four digits and the receipt number to five before they are
            // concatenated, so Z count 7 with receipt 15 becomes "000700015".
            string zcountasstring = zcount.ToString().PadLeft(4, '0');

            string receiptnumberasstring = receiptnumber.ToString().PadLeft(5, '0');

           await CommandAsync(
               $"pzrej\t1\t{receipttype.GetHashCode()}\t{zcountasstring}{receiptnumberasstring}");
        }

        //PrintLastCopyEJReport

        public async Task PrintLastCopyEJReport()
        {
            await CommandAsync("plcej\t1");
        }

        //ReadAutoEuroDate

        public async Task<AutoEuroDate> ReadAutoEuroDate()
        {
            return new AutoEuroDate(await CommandAsync<FAutoEuroDate>("raed"));
        }

        //TestConnection

        public async Task TestConnection(TestConnectionEnum type)
        {
            await CommandAsync($"tcg\t{type.GetHashCode()}");
        }

        //TestTPM

        public async Task TPMTest()
        {
            await CommandAsync("tpmt");
        }

        //Show\RamVollate

        public async Task ShowRamVollate()
        {
            await CommandAsync("srv");
        }

        //Testing\loading\RTC

        public async Task RTCTest()
        {
            await CommandAsync("rtct");
        }

        //TestEthernet

        public async Task EthernetTest()
        {
            await CommandAsync("et");
        }


        //TestWirelan

        public async Task WirelanTest()
        {
            await CommandAsync("wt");
        }

        //TestUSBStorage

        public async Task UsbStorageTest()
        {
            await CommandAsync("ust");
        }

        //Switch\Wi-FI

        public async Task SwitchWifi(bool value)
        {
            // Sends "1" to switch Wi-Fi on and "0" to switch it off; ReadWifiState uses the same
            // mnemonic with "R" to read the state instead.
            string boolasstring = "";
            if (value)
            {
                boolasstring = "1";
            }
            else
            {
                boolasstring = "0";
            }

            await CommandAsync("swoo\t"+boolasstring);
        }

        //ReadWi-FIState

        public async Task<WifiState> ReadWifiState()
        {
            return new WifiState(await CommandAsync<FWifiState>("swoo\tR"));
        }

        //Switch\BlueTooth

        public async Task<object> SwitchBlueTooth(bool value)
        {
            // Uses the same "1", "0" and "R" convention as the Wi-Fi methods, but returns the raw
            // response.
            string boolasstring = "";
            if (value)
            {
                boolasstring = "1";
            }
            else
            {
                boolasstring = "0";
            }
            return await CommandAsync("sboo\t" + boolasstring);
        }

        //ReadBlueToothState

        public async Task<BlueToothState> ReadBlueToothState()
        {
            return new BlueToothState(await CommandAsync<FBlueToothState>("sboo\tR"));
        }

        //UpdateSW

        public async Task UpdateSW()
        {
            await CommandAsync("uaeesw");
        }

        //WritePortSetup

        public async Task SetComPort(int portnumber, PortTypeEnum porttype)
        {
            // Only ports 1 and 2 are accepted, both here and in ReadComPort; the port type is sent
            // by its hash code.
            Helper.MinMaxCheck(1,2,portnumber, "PortNumber");

            await CommandAsync($"wps\t{portnumber}\t{porttype.GetHashCode()}");
        }

        //ReadPortControll
        public async Task<ComPortStatus> ReadComPort(int portnumber)
        {
            Helper.MinMaxCheck(1, 2, portnumber, "PortNumber");
            return new ComPortStatus(await CommandAsync<FComPortStatus>($"rps\t{portnumber}"));
        }

        //ReadCFCN

        public async Task<CustomForeignCurrency> ReadCustomForeignCurrency()
        {
            return new CustomForeignCurrency(await CommandAsync<FCustomForeignCurrency>("rcfc"));
        }
        
        //WriteCFCN

        public async Task WriteCustomForeignCurrency(List<CustomCurrencySetup> currencylist)
        {
            // Refused while the day is open, then at most five currency setups are sent, each
            // written with ToString and separated by tabs.
            if (fisCatStatus.IsDayOpened)
            {
                throw new FisCatNotSupportedException("Currency change is only allowed after the current day is closed.");
            }

            currencylist = Helper.ListCheck(currencylist);

            Helper.MaxCheck(5,currencylist.Count,"CustomForeignCurrencies");

            await CommandAsync("wcfc\t"+String.Join("\t", currencylist.Select(x=>x.ToString())));
        }

        //ReadDDLLStatus

        public async Task<CurrentDailyData> ReadCurrentDailyData()
        {
            return new CurrentDailyData(await CommandAsync<FCurrentDailyData>("rcdd"));
        }

        //ReadRePrintStatus
        public async Task<RePrintStatus> ReadRePrint()
        {
            return new RePrintStatus(await CommandAsync<FRePrintStatus>("rrp"));
        }
        //WriteRePrintStatus

        public async Task<object> WriteRePrint(bool isreprint)
        {
            // The reprint flag is sent as "1" or "0", and the raw response is returned.
            string boolasString = "";
            if (isreprint)
            {
                boolasString = "1";
            }
            else
            {
                boolasString = "0";
            }

            return await CommandAsync("wrp\t" + boolasString);
        }

        //AeeConnectCustomerServer

        public async Task AeeConnectCustomerServer()
        {
            await CommandAsync("ccs");
        }

        //DisplayFullText

        public async Task DisplayFullText(string toprow, string bottomrow,int timer = 1)
        {
            string command = "";
            
            // Only "V0006" sends the timer field before the two rows; on "V0005" and any other or
            // missing version the timer argument is not sent.
            switch (BaseInfo?.SWVersion)
            {
                case "V0006":
                    command = $"dft\t{timer}\t{toprow}\t{bottomrow}";
                    break;
                case "V0005":
                    command = "dft\t" + toprow + "\t" + bottomrow;
                    break;
                default:
                    command = "dft\t" + toprow + "\t" + bottomrow;
                    break;
            }

            await CommandAsync(command);
        }

        //ReadXMLData

        public async Task<XMLFileContent> ReadXMLData(int fileno)
        {
            // XML file numbers start at 1; there is no upper bound here.
            Helper.MinCheck(1,fileno,"XMLFileNumber");
            return new XMLFileContent(await CommandAsync<FXMLFileContent>($"rxml\t{fileno}"));
        }

        //CustomCommand

        public async Task<Response> CustomCommand(string command)
        {
            // A null command is sent as an empty string. The list overload passes its list to
            // CommandAsync unchanged.
            command = command??"";

            return await CommandAsync(command);
        }

        public async Task<Response> CustomCommand(List<string> commands)
        {
            return await CommandAsync(commands);
        }

        /// <summary>
        /// Replaces the shared BaseInfo from a diagnostics result the caller already has, without
        /// sending any command.
        /// </summary>
        public static void RefreshBaseInfo(ModelDiagn modelDiagn)
        {
            BaseInfo = new BasicModelData(modelDiagn);
        }

        /// <summary>
        /// Sends the diagnostics read and stores the result in the static BaseInfo, which affects
        /// every instance.
        /// </summary>
        public async Task RefreshBaseInfo()
        {
            BaseInfo = new BasicModelData(await ReadModelDiagn());
        }

        /// <summary>
        /// Restores an empty BasicModelData, so version-based branches use whatever SWVersion that
        /// empty object holds until the next refresh.
        /// </summary>
        public static void ResetBaseInfo()
        {
            BaseInfo = new BasicModelData();
        }

        /// <summary>
        /// Each Init overload builds an instance with the matching constructor and awaits
        /// RefreshBaseInfo before returning it. If the diagnostics read throws, the exception
        /// propagates and no instance is returned.
        /// </summary>
        public static async Task<FisCatRequest> Init(string connectionstring, System.Net.Http.HttpClient client)
        {
            FisCatRequest output = new FisCatRequest(connectionstring,client);

            await output.RefreshBaseInfo();

            return output;
        }

        public static async Task<FisCatRequest> Init(string connectionstring)
        {
            FisCatRequest output = new FisCatRequest(connectionstring);

            await output.RefreshBaseInfo();

            return output;
        }

        public static async Task<FisCatRequest> Init(System.Net.Http.HttpClient client)
        {
            FisCatRequest output = new FisCatRequest(client);

            await output.RefreshBaseInfo();

            return output;
        }

        public static async Task<FisCatRequest> Init()
        {
            FisCatRequest output = new FisCatRequest();

            await output.RefreshBaseInfo();

            return output;
        }

    }
}
