/*
 * Reads the SelfServiceMode element of a RequestLine reply into FisCatValue.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FWorkingMode
    {
        [XmlElement("SelfServiceMode")]
        public string FisCatValue { get; set; }
    }
}
