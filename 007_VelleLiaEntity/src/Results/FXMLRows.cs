using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    /// <summary>
    /// Journal file content (rxml): its rows grouped by row type. A type missing from the file
    /// keeps a null list.
    /// </summary>
    [XmlRoot("ROWS")]
    public class FXMLRows
    {
        [XmlElement("EVT")]
        public List<FXMLEVT> evt { get; set; }
        /// <summary>
        /// Fiskális számla = Bon
        /// </summary>
        [XmlElement("NYN")]
        public List<FReadReceiptInvoice> fiscals { get; set; }
        /// <summary>
        /// Számla
        /// </summary>
        [XmlElement("ESN")]
        public List<FReadReceiptInvoice> invoices { get; set; }
        [XmlElement("LON")]
        public List<FXMLLON> lon { get; set; }
        [XmlElement("OPR")]
        public List<FXMLOPR> opr { get; set; }
        [XmlElement("INF")]
        public List<FXMLINF> receiptinfnum { get; set; }
        /// <summary>
        /// Visszáru bizonylat
        /// </summary>
        [XmlElement("VBN")]
        public List<FReadReceiptRefund> refunds { get; set; }
        [XmlElement("STA")]
        public List<FXMLSTA> sta { get; set; }
        /// <summary>
        /// Storno bizonylat
        /// </summary>
        [XmlElement("SZN")]
        public List<FReadReceiptVoid> voids { get; set; }
    }
}
