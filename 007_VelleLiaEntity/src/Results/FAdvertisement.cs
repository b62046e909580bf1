/*
 * Reads the Advertisement element of a RequestLine reply as text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FAdvertisement
    {
        [XmlElement("Advertisement")]
        public string FisCatValue { get; set; }
    }
}
