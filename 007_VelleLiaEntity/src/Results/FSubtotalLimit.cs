/*
 * Reads the SubtotalLimit element of a RequestLine reply into Limit.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FSubtotalLimit
    {
        [XmlElement("SubtotalLimit")]
        public string Limit { get; set; }
    }
}
