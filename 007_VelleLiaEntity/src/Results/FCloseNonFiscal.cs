/*
 * Reads the CIssuedReceipts count from a RequestLine reply as unparsed text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FCloseNonFiscal
    {
        [XmlElement("CIssuedReceipts")]
        public string c_issued_receipts { get; set; }
    }
}
