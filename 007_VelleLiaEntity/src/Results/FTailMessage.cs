/*
 * Reads one TailLine element of a RequestLine reply as text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FTailMessage
    {
        [XmlElement("TailLine")]
        public string TailLine { get; set; }
    }
}
