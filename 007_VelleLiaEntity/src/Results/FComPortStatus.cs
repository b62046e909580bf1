/*
 * Reads the PortSetting element of a RequestLine reply into Type.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FComPortStatus
    {
        [XmlElement("PortSetting")]
        public string Type { get; set; }
    }
}
