/*
 * Reads the WifiState element of a RequestLine reply as text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FWifiState
    {
        [XmlElement("WifiState")]
        public string state { get; set; }
    }
}
