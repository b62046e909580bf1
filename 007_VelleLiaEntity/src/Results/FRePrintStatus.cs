/*
 * Reads the Option element of a RequestLine reply into status.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FRePrintStatus
    {
        [XmlElement("Option")]
        public string status { get; set; }
    }
}
