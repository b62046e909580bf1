using System.Collections.Generic;

namespace VelleLia.Entity
{
    /// <summary>
    /// Jelenlegi napi adatok
    /// </summary>
    public class CurrentDailyData
    {
        /// <summary>
        /// Z szám
        /// </summary>
        public int Zcount { get; set; }
        
        /// <summary>
        /// Adókulcsos értékek
        /// </summary>
        public List<decimal> TaxableAmounts{ get; set; }

        /// <summary>
        /// Nettó eladás
        /// </summary>
        public decimal NetAmount{ get; set; }

        /// <summary>
        /// Felár
        /// </summary>
        public decimal SurchargeAmount{ get; set; }

        /// <summary>
        /// Sztornó összeg
        /// </summary>
        public decimal VoidAmount{ get; set; }

        /// <summary>
        /// Kedvezmény
        /// </summary>
        public decimal DiscountAmount{ get; set; }

        /// <summary>
        /// Csomagolási érték
        /// </summary>
        public decimal BottleBackAmount{ get; set; }

        /// <summary>
        /// Nyugta darab
        /// </summary>
        public int ReceiptCount{ get; set; }

        /// <summary>
        /// Számlá darab
        /// </summary>
        public int InvoiceCount{ get; set; }

        /// <summary>
        /// Nyugtából és számlából összesen
        /// </summary>
        public int TotalReceiptCount{ get; set; }

        /// <summary>
        /// Nap közi Z (lekérdezés) darab
        /// </summary>
        public int InterruptCount{ get; set; }

        /// <summary>
        /// Sztornók darab 
        /// </summary>
        public int VoidCount{ get; set; }

        /// <summary>
        /// Sztornó összeg érték 
        /// </summary>
        public decimal VoidAmountValue{ get; set; }

        /// <summary>
        /// Visszatérítés darab
        /// </summary>
        public int RefundCount{ get; set; }

        /// <summary>
        /// Visszatérítés összeg
        /// </summary>
        public decimal RefundAmount{ get; set; }

        /// <summary>
        /// Összforgalom
        /// </summary>
        public decimal SaleTotal{ get; set; }

        public CurrentDailyData() { }

        internal CurrentDailyData(Results.FCurrentDailyData input)
        {
            //nap azonosítója
            this.Zcount = ConverterHelp.TryInt(input.znumber, "znumber");

            //adókulcsos értékek
            this.TaxableAmounts = new List<decimal>();
            // The counter starts at 1 so a parse error names the failing field, e.g. the second
            // amount reports "taxable_amount2".
            var loopCnt = 1;
            // Amounts keep the order of the reply; a null taxable amount list throws here.
            foreach (var taxAmount in input.taxable_amount)
            {
                this.TaxableAmounts.Add(ConverterHelp.TryDecimal(taxAmount, $"taxable_amount{loopCnt}"));
                loopCnt++;
            }

            //nettó eladás forintban
            this.NetAmount = ConverterHelp.TryDecimal(input.net_amount, "net_amount");
            
            //felár forintban
            this.SurchargeAmount = ConverterHelp.TryDecimal(input.surcharge_amount, "surcharge_amount");

            //sztornó összeg forintban
            this.VoidAmount = ConverterHelp.TryDecimal(input.void_amount, "void_amount");

            //kedvezmény forintban
            this.DiscountAmount = ConverterHelp.TryDecimal(input.discount_amount, "discount_amount");

            //csomagolási érték forintban
            this.BottleBackAmount = ConverterHelp.TryDecimal(input.bottle_back_amount, "bottle_back_amount");

            //nyugta darab
            this.ReceiptCount = ConverterHelp.TryInt(input.receipt_count, "receipt_count");

            //számla darab
            this.InvoiceCount = ConverterHelp.TryInt(input.invoice_count, "invoice_count");

            //összesen
            this.TotalReceiptCount = ConverterHelp.TryInt(input.total_receipt_count, "total_receipt_count");

            //nap közi Z (lekérdezés)
            this.InterruptCount = ConverterHelp.TryInt(input.interupt_count, "interupt_count");

            //sztornók darab
            this.VoidCount = ConverterHelp.TryInt(input.storno_count, "storno_count");

            //sztornó összeg
            this.VoidAmountValue = ConverterHelp.TryDecimal(input.storno_amount, "storno_amount");

            //visszatérítés darab
            this.RefundCount = ConverterHelp.TryInt(input.return_count, "return_count");
            
            //visszatérítés összeg
            this.RefundAmount = ConverterHelp.TryDecimal(input.return_amount, "return_amount");
            
            //összforgalom
            this.SaleTotal = ConverterHelp.TryDecimal(input.sale_total, "sale_total");

        }
    }
}
