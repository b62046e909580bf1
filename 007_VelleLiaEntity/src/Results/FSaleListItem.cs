using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    /// <summary>
    /// One sale line. Every numeric value stays as text, so callers must parse and validate it.
    /// </summary>
    public class FSaleListItem
    {
        /// <summary>
        /// Az áru neve. <br/>
        /// Karakterkészlet:<br/>
        /// (' ','!','"','#','$','%','&',“’”,‘(‘,‘)’,'*','+',', ','-','.',
        /// '/','0'-'9',':',';','<','=','>','?','@','A'-'Z','a'-'z',‘Á',‘Ó',‘Ö',‘Ü',‘Ű',
        /// ‘é’,‘á’,‘ü’,‘ö’,‘ó’,‘ő’,'í','[','\',']','^','_','`','Ú','Ö','~')<br/>
        /// Maximum 28 karakter.
        /// <remarks>Hosszabb név esetén a nevet a rendszer automatikusan tördeli.</remarks>
        /// </summary>
        [XmlElement("NA")]
        public string Name { get; set; }
        /// <summary>
        /// Vonalkód vagy PLU kód. Numerikus karaktereket tartalmazhat, maximum 18 karakter hosszú.
        /// </summary>
        [XmlElement("PN")]
        public string BarCode { get; set; }
        /// <summary>
        /// Az áru egységárának pontos értéke.
        /// </summary>
        [XmlElement("UN")]
        public string UnitPrice { get; set; }
        /// <summary>
        /// Áru mennyisége.
        /// </summary>
        [XmlElement("QY")]
        public string Quantity { get; set; }
        /// <summary>
        /// Áru mértékegysége. Maximum 3 karater.
        /// </summary>
        [XmlElement("IU")]
        public string Unit { get; set; }
        /// <summary>
        /// Pozitív esetén kedvezmény, negatív esetén pedig felár.<br/>
        /// Para, vagy százalékos is lehet. Üres érték esetén nem került felár/kedv sor a tételre.
        /// </summary>
        [XmlElement("TY")]
        public string Suffix { get; set; }
        /// <summary>
        /// Line total as device text.
        /// </summary>
        [XmlElement("SU")]
        public string TotalValue { get; set; }
        /// <summary>
        /// Áfa kulcs kódja.
        /// </summary>
        [XmlElement("VC")]
        public string VatCode { get; set; }
        /// <summary>
        /// Every repeated RM element becomes one array entry. Null when none is present.
        /// </summary>
        [XmlElement("RM")]
        public string[] RM { get; set; }
    }
}
