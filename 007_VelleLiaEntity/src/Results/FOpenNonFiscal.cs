/*
 * Reads the OIssuedReceipts count from a RequestLine reply as unparsed text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FOpenNonFiscal
    {
        [XmlElement("OIssuedReceipts")]
        public string o_issued_receipts { get; set; }
    }
}
