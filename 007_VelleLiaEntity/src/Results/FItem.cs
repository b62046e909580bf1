/*
 * Holds one Name and Amount pair, used as an Item entry of FPaylist.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    public class FItem
    {
        [XmlElement("Name")]
        public string itemname { get; set; }
        [XmlElement("Amount")]
        public string amount { get; set; }
    }
}
