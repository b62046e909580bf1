/*
 * Maps a payment reply. The paid code and the residual, subtotal and change amounts stay as text,
 * and the nested PayList element becomes an FPaylist of Item entries.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FPayment
    {
        [XmlElement("PaidCode")]
        public string paidcode { get; set; }
        [XmlElement("ResidualAmount")]
        public string residual { get; set; }
        /// <summary>
        /// The element name SubtotlAmount must stay as written to match the reply.
        /// </summary>
        [XmlElement("SubtotlAmount")]
        public string subtotalamount { get; set; }
        [XmlElement("ChangeAmount")]
        public string changeamount { get; set; }
        [XmlElement("UnSupport")]
        public string unsupport { get; set; }
        [XmlElement("PayList")]
        public FPaylist paylist { get; set; }
    }
}
