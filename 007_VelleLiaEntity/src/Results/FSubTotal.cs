/*
 * Maps a subtotal reply: TotalAmount and five per-group tax amounts, A to E. Each binds to the
 * element named in its attribute and stays unparsed text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FSubTotal
    {
        [XmlElement("TotalAmount")]
        public string total_amount { get; set; }
        [XmlElement("TAXAmountA")]
        public string  tax_amount_a { get; set; }
        [XmlElement("TAXAmountB")]
        public string tax_amount_b { get; set; }
        [XmlElement("TAXAmountC")]
        public string tax_amount_c { get; set; }
        [XmlElement("TAXAmountD")]
        public string tax_amount_d { get; set; }
        [XmlElement("TAXAmountE")]
        public string tax_amount_e { get; set; }
    }
}
