/*
 * Reads the UsbMode element of a RequestLine reply into FisCatValue.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FUsbMode
    {
        [XmlElement("UsbMode")]
        public string FisCatValue { get; set; }
    }
}
