/*
 * Collects every repeated TailLine element into a list, unlike FTailMessage, which reads one.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FTailMessages
    {
        [XmlElement("TailLine")]
        public List<string> TailLine { get; set; }
    }
}
