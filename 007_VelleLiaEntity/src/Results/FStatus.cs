/*
 * Maps a device state reply of eight values. Each binds to the element named in its attribute and
 * stays an unparsed string, and the class interprets none of them.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FStatus
    {
        [XmlElement("AEEState")]
        public string aee_state { get; set; }
        [XmlElement("SaleListNum")]
        public string sale_list_num { get; set; }
        [XmlElement("ReceiptType")]
        public string receipt_type { get; set; }
        [XmlElement("LineText")]
        public string line_text { get; set; }
        [XmlElement("Busy")]
        public string busy { get; set; }
        [XmlElement("UpdateState")]
        public string update_state { get; set; }
        [XmlElement("BlockState")]
        public string block_state { get; set; }
        [XmlElement("TableState")]
        public string table_state { get; set; }
    }
}
