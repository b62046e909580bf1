using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    /// <summary>
    /// Printer density setting, kept as text.
    /// </summary>
    [XmlRoot("RequestLine")]
    public class FPrinterDensity
    {
        [XmlElement("PrinterDensity")]
        public string Density { get; set; }
    }
}
