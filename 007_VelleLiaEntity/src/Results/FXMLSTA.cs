using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    /// <summary>
    /// Status record of the journal. Every element is kept as raw text.
    /// </summary>
    public class FXMLSTA : FXMLBase
    {
        [XmlElement("SST")]
        public string SST { get; set; }
        [XmlElement("SFL")]
        public string SFL { get; set; }
        [XmlElement("SSG")]
        public string SSG { get; set; }
        [XmlElement("SAC")]
        public string SAC { get; set; }
        [XmlElement("SMT")]
        public string SMT { get; set; }
        [XmlElement("SCC")]
        public string SCC { get; set; }
    }
}
