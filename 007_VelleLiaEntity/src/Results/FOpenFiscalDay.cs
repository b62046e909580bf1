/*
 * Reads the Status element of a RequestLine reply as text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FOpenFiscalDay
    {
        [XmlElement("Status")]
        public string status { get; set; }
    }
}
