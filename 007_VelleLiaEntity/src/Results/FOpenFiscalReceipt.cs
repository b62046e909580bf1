/*
 * Reads the ReceiptNo element of a RequestLine reply into receipt_no.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FOpenFiscalReceipt
    {
        [XmlElement("ReceiptNo")]
        public string receipt_no { get; set; }
    }
}
