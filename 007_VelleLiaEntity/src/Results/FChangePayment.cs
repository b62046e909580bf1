/*
 * Reads the ReceiptNum element of a RequestLine reply as a string.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FChangePayment
    {
        [XmlElement("ReceiptNum")]
        public string ReceiptNum { get; set; }
    }
}
