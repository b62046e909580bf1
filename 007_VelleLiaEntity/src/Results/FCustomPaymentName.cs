/*
 * Reads a Count text and each repeated Name element as one list entry, in document order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FCustomPaymentName
    {
        [XmlElement("Count")]
        public string count { get; set; }
        [XmlElement("Name")]
        public List<string> name { get; set; }
    }
}
