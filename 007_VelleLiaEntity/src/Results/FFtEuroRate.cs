/*
 * Reads the ftEuroRate element, with its lower-case first letter, into fiscatValue as text.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FFtEuroRate
    {
        [XmlElement("ftEuroRate")]
        public string fiscatValue { get; set; }
    }
}
