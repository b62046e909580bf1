/*
 * Keeps the ServiceDate element as text. dateformat holds a day-month-year pattern in .NET syntax.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FServiceDate
    {
        [XmlElement("ServiceDate")]
        public string service_date { get; set; }
        public readonly string dateformat = "dd-MM-yy";
    }
}
