/*
 * Holds one Name and Rate pair. It has no XmlRoot and appears as the Items entries of
 * FCustomForeignCurrency.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    public class FCurrency
    {
        [XmlElement("Name")]
        public string name { get; set; }
        [XmlElement("Rate")]
        public string exchangerate { get; set; }
    }
}
