/*
 * Reads the Option element of a RequestLine reply into FisCatValue.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FOption
    {
        [XmlElement("Option")]
        public string FisCatValue { get; set; }
    }
}
