/*
 * Maps the RequestLine reply that holds the day's counters and totals. Each property binds to the
 * element named in its attribute, and every value stays as unparsed text, so callers do any
 * numeric conversion.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FCurrentDailyData
    {
        [XmlElement("ZNum")]
        public string znumber { get; set; }
        /// <summary>
        /// XmlElement on a List collects every repeated TaxAbleAmount element, in document order,
        /// as one entry without a wrapper element.
        /// </summary>
        [XmlElement("TaxAbleAmount")]
        public List<string> taxable_amount { get; set; }
        [XmlElement("NetAmount")]
        public string net_amount { get; set; }
        [XmlElement("SurchargeAmount")]
        public string surcharge_amount { get; set; }
        [XmlElement("VoidAmount")]
        public string void_amount { get; set; }
        [XmlElement("DiscountAmount")]
        public string discount_amount { get; set; }
        [XmlElement("BottleBackAmount")]
        public string bottle_back_amount { get; set; }
        [XmlElement("ReceiptCount")]
        public string receipt_count { get; set; }
        [XmlElement("InvoiceCount")]
        public string invoice_count { get; set; }
        [XmlElement("TotalReceiptCount")]
        public string total_receipt_count { get; set; }
        [XmlElement("InteruptCount")]
        public string interupt_count { get; set; }
        /// <summary>
        /// Attribute names must match the incoming element names exactly, so StronoCount and
        /// StronoAmount stay as written while the properties use storno_.
        /// </summary>
        [XmlElement("StronoCount")]
        public string storno_count { get; set; }
        [XmlElement("StronoAmount")]
        public string storno_amount { get; set; }
        [XmlElement("ReturnCount")]
        public string return_count { get; set; }
        [XmlElement("ReturnAmount")]
        public string return_amount { get; set; }
        [XmlElement("SaleTotal")]
        public string sale_total { get; set; }
    }
}
