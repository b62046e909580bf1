/*
 * Reads a Count text and turns every repeated Items element into one FCurrency. Nothing checks
 * count against the list length.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FCustomForeignCurrency
    {
        [XmlElement("Count")]
        public string count { get; set; }
        [XmlElement("Items")]
        public List<FCurrency> foreign_currency { get; set; }
    }
}
