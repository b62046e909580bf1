/*
 * Converts the parsed contents of an XML file into typed lists, one per row kind. Each list stays
 * null when the input has no matching collection; otherwise every input row is wrapped in order by
 * that type's internal constructor. An empty input collection gives an empty list, not null.
 */
using VelleLia.Entity.Results;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    public class XMLRows
    {
        public List<XMLLON> lon { get; set; }
        public List<XMLINF> receiptinfnum { get; set; }
        public List<XMLSTA> sta { get; set; }
        public List<XMLOPR> opr { get; set; }
        public List<XMLEVT> evt { get; set; }
        /// <summary>
        /// Invoices and FiscalReceipts share the type ReadReceiptInvoice but are filled from
        /// different input collections, invoices and fiscals.
        /// </summary>
        public List<ReadReceiptInvoice> Invoices { get; set; }
        public List<ReadReceiptVoid> Voids { get; set; }
        public List<ReadReceiptRefund> Refunds { get; set; }
        public List<ReadReceiptInvoice> FiscalReceipts { get; set; }
        public XMLRows() { }

        /// <summary>
        /// The lists are independent of each other, so the order in which they are filled changes
        /// nothing; a null input throws NullReferenceException on the first check.
        /// </summary>
        internal XMLRows(FXMLRows input)
        {
            if (input.evt != null)
            {
                evt = new List<XMLEVT>();
                foreach (var e in input.evt)
                {
                    evt.Add(new XMLEVT(e));
                }
            }

            // Fiscal receipt rows are built with the ReadReceiptInvoice constructor, the same one
            // the invoice rows use.
            if (input.fiscals != null)
            {
                FiscalReceipts = new List<ReadReceiptInvoice>();
                foreach (var e in input.fiscals)
                {
                    FiscalReceipts.Add(new ReadReceiptInvoice(e));
                }
            }

            if (input.invoices != null)
            {
                Invoices = new List<ReadReceiptInvoice>();
                foreach (var e in input.invoices)
                {
                    Invoices.Add(new ReadReceiptInvoice(e));
                }
            }

            if (input.lon != null)
            {
                lon = new List<XMLLON>();
                foreach (var e in input.lon)
                {
                    lon.Add(new XMLLON(e));
                }
            }

            if (input.opr != null)
            {
                opr = new List<XMLOPR>();
                foreach (var e in input.opr)
                {
                    opr.Add(new XMLOPR(e));
                }
            }

            // This list holds XMLINF rows under the name receiptinfnum.
            if (input.receiptinfnum != null)
            {
                receiptinfnum = new List<XMLINF>();
                foreach (var e in input.receiptinfnum)
                {
                    receiptinfnum.Add(new XMLINF(e));
                }
            }

            if (input.refunds != null)
            {
                Refunds = new List<ReadReceiptRefund>();
                foreach (var e in input.refunds)
                {
                    Refunds.Add(new ReadReceiptRefund(e));
                }
            }

            if (input.sta != null)
            {
                sta = new List<XMLSTA>();
                foreach (var e in input.sta)
                {
                    sta.Add(new XMLSTA(e));
                }
            }

            if (input.voids != null)
            {
                Voids = new List<ReadReceiptVoid>();
                foreach (var e in input.voids)
                {
                    Voids.Add(new ReadReceiptVoid(e));
                }
            }
        }
    }
}
