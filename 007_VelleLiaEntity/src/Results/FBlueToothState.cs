/*
 * Reads the BlueToothState element of a RequestLine reply as plain text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FBlueToothState
    {
        [XmlElement("BlueToothState")]
        public string state { get; set; }
    }
}
