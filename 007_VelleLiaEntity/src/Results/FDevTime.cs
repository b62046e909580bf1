/*
 * Keeps the device Time element as text. stringformat holds a .NET date-time pattern stored beside
 * it.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FDevTime
    {
        [XmlElement("Time")]
        public string fiscatString { get; set; }
        public readonly string stringformat = "dd-MM-yy HH:mm:ss";
    }
}
