/*
 * Reads the DispenserStatus element of a RequestLine reply as text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FDispenserStatus
    {
        [XmlElement("DispenserStatus")]
        public string status { get; set; }
    }
}
