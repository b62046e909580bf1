/*
 * Keeps three date elements of a RequestLine reply as raw strings, with no parsing.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FAutoEuroDate
    {
        [XmlElement("PrepareDate")]
        public string prepare_date { get; set; }
        [XmlElement("IntoEuroDate")]
        public string into_euro_date { get; set; }
        [XmlElement("EndPrintFtDate")]
        public string end_print_ft_date { get; set; }
        /// <summary>
        /// Holds a .NET custom date-time pattern; nothing in this class applies it.
        /// </summary>
        public readonly string stringformat = "yyyy.MM.dd. HH:mm";
    }
}
