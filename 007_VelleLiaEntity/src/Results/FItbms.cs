/*
 * With no XmlElement attributes, the five properties bind to RequestLine child elements named
 * exactly ItbmA to ItbmE.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FItbms
    {
        public string ItbmA { get; set; }
        public string ItbmB { get; set; }
        public string ItbmC { get; set; }
        public string ItbmD { get; set; }
        public string ItbmE { get; set; }
    }
}
