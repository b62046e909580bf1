/*
 * Collects each repeated Item element into item1 as one FItem.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    public class FPaylist
    {
        [XmlElement("Item")]
        public List<FItem> item1 { get; set; }
    }
}
