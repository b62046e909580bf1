using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    /// <summary>
    /// Elements shared by every receipt kind read from the journal. Inherits RSR, DTS and HSH from
    /// FXMLBase.
    /// </summary>
    public class FReadReceiptBaseType : FXMLBase
    {
        [XmlElement("BSR")]
        public string BSR { get; set; }
        /// <summary>
        /// Cég adószáma
        /// </summary>
        [XmlElement("TSZ")]
        public string CompanyTaxNum { get; set; }
        /// <summary>
        /// reg - Vevő adatainak listája
        /// </summary>
        [XmlElement("VED")]
        public FReceiptCustomer CustomerData { get; set; }
        /// <summary>
        /// gdr,reg - Áru tételek felsorolása
        /// </summary>
        [XmlElement("ITL")]
        public FSaleListItem[] ItemList { get; set; }
        /// <summary>
        /// gdr,reg - Szöveges összegzés blokk
        /// </summary>
        [XmlElement("SUM")]
        public string Summary { get; set; }
        /// <summary>
        /// Rounding block text.
        /// </summary>
        [XmlElement("RND")]
        public string Round { get; set; }
        /// <summary>
        /// Payment text block. Each FE line appears as a list entry.
        /// </summary>
        [XmlElement("DRC")]
        public FReceiptPayment DRC { get; set; }
        /// <summary>
        /// gro,reg - Ha a bong adására sikerül NAV azonosítót kapni, 
        /// akkor szöveges adazonosító blokk ide épül be
        /// </summary>
        [XmlElement("NAV")]
        public string NAVCode { get; set; }
        /// <summary>
        /// gro,reg - ITL, SUM, RND, DRC, NAV blokkok utáni 
        /// szöveges lábrész,pl: köszönjük.
        /// </summary>
        [XmlElement("ZQQ")]
        public string[] PrintedRows { get; set; }
        /// <summary>
        /// gro,reg - Szöveges másolási blokk
        /// </summary>
        [XmlElement("CPY")]
        public string Copy { get; set; }
        /// <summary>
        /// Kept as the raw CNC element text.
        /// </summary>
        [XmlElement("CNC")]
        public string CNC { get; set; }
    }

    /// <summary>
    /// An invoice is a sale receipt plus its invoice identifier.
    /// </summary>
    public class FReadReceiptInvoice : FReadReceiptSale
    {
        /// <summary>
        /// Számla azonosító
        /// </summary>
        [XmlElement("IID")]
        public string InvoiceId { get; set; }
    }

    /// <summary>
    /// Exactly one of these members is expected to be filled, depending on which element the file
    /// contains. The others stay null.
    /// </summary>
    public class FReadReceiptFileContent
    {
        /// <summary>
        /// Számla
        /// </summary>
        [XmlElement("ESN")]
        public FReadReceiptInvoice Invoice { get; set; }
        /// <summary>
        /// Storno bizonylat
        /// </summary>
        [XmlElement("SZN")]
        public FReadReceiptVoid Void { get; set; }
        /// <summary>
        /// Visszáru bizonylat
        /// </summary>
        [XmlElement("VBN")]
        public FReadReceiptRefund Refund { get; set; }
        /// <summary>
        /// Fiskális számla = Bon
        /// </summary>
        [XmlElement("NYN")]
        public FReadReceiptInvoice Fiscal { get; set; }
    }

    /// <summary>
    /// Root of the read-receipt answer.
    /// </summary>
    [XmlRoot("RequestLine")]
    public class FReadReceiptResult
    {
        /// <summary>
        /// Számla tartalma
        /// </summary>
        [XmlElement("FileContent")]
        public FReadReceiptFileContent Content { get; set; }
    }

    /// <summary>
    /// Adds the receipt number and timestamp to the shared receipt fields.
    /// </summary>
    public class FReadReceiptSale : FReadReceiptBaseType
    {
        [XmlElement("NSZ")]
        public string ReceiptNumber { get; set; }
        /// <summary>
        /// Idősor bélyeg
        /// </summary>
        [XmlElement("CTS")]
        public string CreateTimeStamp { get; set; }
    }

    /// <summary>
    /// A void receipt has both its own number and the number of the receipt it refers to.
    /// </summary>
    public class FReadReceiptVoid : FReadReceiptBaseType
    {
        /// <summary>
        /// Storno bizonylat sorszáma
        /// </summary>
        [XmlElement("SBS")]
        public string VoidReceiptNumber { get; set; }
        /// <summary>
        /// Az eredeti storno bizonylat sorszáma
        /// </summary>
        [XmlElement("SBN")]
        public string OriginalVoidReceiptNumber { get; set; }
        /// <summary>
        /// RSN and PCR are kept as raw text.
        /// </summary>
        [XmlElement("RSN")]
        public string RSN { get; set; }
        [XmlElement("PCR")]
        public string PCR { get; set; }
    }

    /// <summary>
    /// A refund receipt has the same shape as a void receipt, but with refund-specific element
    /// names.
    /// </summary>
    public class FReadReceiptRefund : FReadReceiptBaseType
    {
        /// <summary>
        /// Visszáru bizonylat sorszáma
        /// </summary>
        [XmlElement("VBS")]
        public string RefundReceiptNumber { get; set; }
        /// <summary>
        /// Az eredeti visszáru bizonylat sorszáma
        /// </summary>
        [XmlElement("VDB")]
        public string OriginalRefundReceiptNumber { get; set; }
        /// <summary>
        /// RSN and PCR are kept as raw text, the same as for void receipts.
        /// </summary>
        [XmlElement("RSN")]
        public string RSN { get; set; }
        [XmlElement("PCR")]
        public string PCR { get; set; }
    }

    /// <summary>
    /// Customer data. The length limits in the member comments are not enforced here.
    /// </summary>
    public class FReceiptCustomer
    {
        /// <summary>
        /// vevő neve/ csak szöveget tartalmazhat, maximum 200 karaktert
        /// </summary>
        [XmlElement("NAM")]
        public string Name { get; set; }
        /// <summary>
        /// vevő irányítószáma/ csak számot tartalmazhat , maximum 4 számjegyet
        /// </summary>
        [XmlElement("IRS")]
        public string ZipCode { get; set; }
        /// <summary>
        /// vevő települése/  csak szöveget tartalmazhat , maximum 50 karaktert
        /// </summary>
        [XmlElement("TEL")]
        public string City { get; set; }
        /// <summary>
        /// vevő utcája/ csak szöveget tartalmazhat, maximum 50 karaktert
        /// </summary>
        [XmlElement("KZT")]
        public string StreetName { get; set; }
        /// <summary>
        /// közterület jellege/ csak szöveget tartalmazhat , maximum 20 karaktert
        /// </summary>
        [XmlElement("KZJ")]
        public string StreetType { get; set; }
        /// <summary>
        /// Ebben a mezőben kell, hogy szerepeljen a Házszám, esetleg emeletszám,ajtószám, csak szöveget tartalmazhat , maximum 20 karaktert. 
        /// Szóközt (” “), illetve kötőjelet („-“) nem tartalmazhat, de tartalmazhat más írásjeleket.
        /// </summary>
        [XmlElement("HSZ")]
        public string HouseNumber { get; set; }
        /// <summary>
        /// Vevő adószáma: (maximum 13 karakter) A Vevő áfaalanyiságával 
        /// kapcsolatos adat, az adóazonosító száma.(8 vagy 11 karakterből álló szám)
        /// </summary>
        [XmlElement("ASZ")]
        public string TaxNumber { get; set; }
    }

    /// <summary>
    /// Payment lines, one per repeated FE element.
    /// </summary>
    public class FReceiptPayment
    {
        /// <summary>
        /// Az ilyen típusú szöveg blokk hossza 28 karaktert nem 
        /// haladhat meg, ha ezt tartalmazza a pénztárgép.
        /// </summary>
        [XmlElement("FE")]
        public System.Collections.Generic.List<string> Payment { get; set; }
    }
}
