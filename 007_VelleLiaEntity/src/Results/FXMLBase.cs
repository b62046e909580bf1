/*
 * Models journal records returned by the device and the reply that carries them. FXMLBase holds
 * the RSR, DTS and HSH elements shared by the EVT, INF, LON and OPR record classes, while FXMLOCC
 * is only a block nested inside OPR. The journal text arrives as a string in FXMLFileContent,
 * reached either directly as the RequestLine root or through FXMLResult. GetContentAsClass
 * flattens that string, cuts a fixed span out of it and hands the rest to XMLMethods to build an
 * FXMLRows.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    /// <summary>
    /// Holds the fields shared by FXMLEVT, FXMLINF, FXMLLON, FXMLOPR and FReadReceiptBaseType, so a
    /// change here reaches all of their XML shapes.
    /// </summary>
    public class FXMLBase
    {
        /// <summary>
        /// Naplo rendszersorszáma(növekszik, 999999999 után 1)
        /// </summary>
        [XmlElement("RSR")]
        public string RSR { get; set; }
        /// <summary>
        /// Naplo rögzítés időbélyege(2011-8- 11T17:21:34)
        /// </summary>
        [XmlElement("DTS")]
        public string LogDateTime { get; set; }
        /// <summary>
        /// max 50 karakter
        /// </summary>
        [XmlElement("HSH")]
        public string Hash { get; set; }
    }
    /// <summary>
    /// Event record that adds the EVC and EVD elements, both kept as text.
    /// </summary>
    public class FXMLEVT : FXMLBase
    {
        /// <summary>
        /// Esemény kód(1..29)
        /// </summary>
        [XmlElement("EVC")]
        public string EVC { get; set; }
        [XmlElement("EVD")]
        public string EVD { get; set; }
    }
    /// <summary>
    /// Can be the root itself, reading RequestLine/FileContent, or sit inside FXMLResult, where
    /// Content comes from a FileContent element nested within another.
    /// </summary>
    [XmlRoot("RequestLine")]
    public class FXMLFileContent
    {
        [XmlElement("FileContent")]
        public string Content { get; set; }

        /// <summary>
        /// Removes every \n, but not \r, from Content. It keeps the first 45 characters, drops
        /// characters 45 to 228, and keeps everything from index 229 on.
        /// </summary>
        public FXMLRows GetContentAsClass()
        {
            string flatContent = "";
            flatContent = Content.Replace("\n", "");
            // For 300 flattened characters this passes 45 + 71 = 116 characters to
            // XMLMethods.InnerXMLString_to_Class. Fewer than 229 characters makes Substring throw
            // ArgumentOutOfRangeException, and a null Content throws NullReferenceException before
            // that.
            return XMLMethods.InnerXMLString_to_Class<FXMLRows>(flatContent.Substring(0, 45) + flatContent.Substring(229, flatContent.Length - 229));
        }
    }
    /// <summary>
    /// Information record whose elements bind one-to-one to the three-letter names in the
    /// attributes; every value is an unparsed string.
    /// </summary>
    public class FXMLINF : FXMLBase
    {
        [XmlElement("DTY")]
        public string DTY { get; set; }
        [XmlElement("DRV")]
        public string DRV { get; set; }
        [XmlElement("DFW")]
        public string DFW { get; set; }
        [XmlElement("DFH")]
        public string DFH { get; set; }
        [XmlElement("DMT")]
        public string DMT { get; set; }
        [XmlElement("DMF")]
        public string DMF { get; set; }
        [XmlElement("DME")]
        public string DME { get; set; }
        [XmlElement("DMS")]
        public string DMS { get; set; }
        [XmlElement("AKN")]
        public string AKN { get; set; }
        [XmlElement("TSZ")]
        public string TSZ { get; set; }
        [XmlElement("NAM")]
        public string Name { get; set; }
        [XmlElement("IRS")]
        public string ZipCode { get; set; }
        [XmlElement("TEL")]
        public string City { get; set; }
        [XmlElement("KZT")]
        public string StreetName { get; set; }
        [XmlElement("KZJ")]
        public string StreetType { get; set; }
        [XmlElement("HSZ")]
        public string HouseNumber { get; set; }
        [XmlElement("VAT")]
        public string VAT { get; set; }
        [XmlElement("GSM")]
        public string GSM { get; set; }
        /// <summary>
        /// Üzletegység neve
        /// </summary>
        [XmlElement("TNA")]
        public string CompanyName { get; set; }
        /// <summary>
        /// Üzletegység irányítszáma
        /// </summary>
        [XmlElement("TZC")]
        public string CompanyZip { get; set; }
        [XmlElement("TCY")]
        public string CompanyCity { get; set; }
        [XmlElement("TKN")]
        public string CompanyStreet { get; set; }
        [XmlElement("TKJ")]
        public string CompanyStreetType { get; set; }
        [XmlElement("THH")]
        public string CompanyHouseNumber { get; set; }
        [XmlElement("DPH")]
        public string DeviceModelName { get; set; }
        [XmlElement("DPV")]
        public string DPV { get; set; }
        [XmlElement("DPF")]
        public string DPF { get; set; }
        /// <summary>
        /// Központi egység típusa
        /// </summary>
        [XmlElement("DPS")]
        public string DPS { get; set; }
        /// <summary>
        /// Központi egység verziószáma
        /// </summary>
        [XmlElement("VCC")]
        public string VCC { get; set; }
        /// <summary>
        /// Központi egység gyári száma(1..12jegy)
        /// </summary>
        [XmlElement("MIS")]
        public string MIS { get; set; }
        [XmlElement("APN")]
        public string APNumber { get; set; }
        [XmlElement("COM")]
        public string COM { get; set; }
        /// <summary>
        /// Verzió info (formátumot lásd XMD (ugyanaz))
        /// </summary>
        [XmlElement("XMV")]
        public string XMV { get; set; }
    }

    /// <summary>
    /// Record that adds the APN and LFN elements.
    /// </summary>
    public class FXMLLON : FXMLBase
    {
        [XmlElement("APN")]
        public string apnumber { get; set; }
        [XmlElement("LFN")]
        public string LFN { get; set; }
    }

    /// <summary>
    /// Block nested in FXMLOPR's OCC element. It does not derive from FXMLBase, so it has no RSR,
    /// DTS or HSH.
    /// </summary>
    public class FXMLOCC
    {
        /// <summary>
        /// Kötelező adás(1) vagy nem(2)
        /// </summary>
        [XmlElement("NCC")]
        public string NCC { get; set; }
        [XmlElement("ECC")]
        public string ECC { get; set; }
    }
    public class FXMLOPR : FXMLBase
    {
        [XmlElement("ODS")]
        public string ODS { get; set; }
        [XmlElement("ODR")]
        public string ODR { get; set; }
        [XmlElement("ODF")]
        public string ODF { get; set; }
        [XmlElement("OSF")]
        public string OSF { get; set; }
        [XmlElement("NET")]
        public string NET { get; set; }
        [XmlElement("PRV")]
        public string PRV { get; set; }
        [XmlElement("OCC")]
        public FXMLOCC OCC { get; set; }
    }
    /// <summary>
    /// Root for a reply whose RequestLine/FileContent element itself contains the FileContent text
    /// that FXMLFileContent reads.
    /// </summary>
    [XmlRoot("RequestLine")]
    public class FXMLResult
    {
        [XmlElement("FileContent")]
        public FXMLFileContent filecontent { get; set; }

    }
}
