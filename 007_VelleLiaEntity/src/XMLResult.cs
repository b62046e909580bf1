/*
 * Root type for XML serialization; XmlRoot makes XmlSerializer read and write the root element as
 * RequestLine, with filecontent as its one child.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    [XmlRoot("RequestLine")]
    public class XMLResult
    {
        public XMLFileContent filecontent { get; set; }
        public XMLResult() { }
    }
}
