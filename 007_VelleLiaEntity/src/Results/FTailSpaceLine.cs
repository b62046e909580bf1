/*
 * Reads the TailSpaceLine element of a RequestLine reply into Size.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FTailSpaceLine
    {
        [XmlElement("TailSpaceLine")]
        public string Size { get; set; }
    }
}
