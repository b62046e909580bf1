/*
 * Binds ClerkID, PassWord and ClerkName to RequestLine child elements of the same names.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FOperator
    {
        public string ClerkID { get; set; }
        public string PassWord { get; set; }
        public string ClerkName { get; set; }
    }
}
