/*
 * Maps a RequestLine reply of payment totals. The first five properties bind by their own names.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FRXData
    {
        public string XType { get; set; }
        public string EuroMode { get; set; }
        public string LocalCash { get; set; }
        public string ForeignCash { get; set; }
        public string Credit { get; set; }
        /// <summary>
        /// Each repeated Cheque element becomes one array entry, and CustPayMent and Currency below
        /// work the same way.
        /// </summary>
        [XmlElement("Cheque")]
        public string[]Others { get; set; }
        [XmlElement("CustPayMent")]
        public string[] CustomPayments { get; set; }
        [XmlElement("Currency")]
        public string[] CustomForeignPayments { get; set; }

    }
}
