/*
 * Collects each repeated ITL element under RequestLine as one FSaleListItem.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FSaleList
    {
        [XmlElement("ITL")]
        public FSaleListItem[] Items { get; set; }
    }
}
