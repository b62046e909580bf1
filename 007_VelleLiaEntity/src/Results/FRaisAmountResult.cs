/*
 * Reads the ReceiptNum element of a RequestLine reply as text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FRaisAmountResult
    {
        [XmlElement("ReceiptNum")]
        public string receiptnum { get; set; }
    }
 
}
