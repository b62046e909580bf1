/*
 * Reads the device diagnostic reply under RequestLine. No property carries XmlElement, so each
 * binds case-sensitively to a child element with exactly its own name, and renaming a property
 * changes which element it reads.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FModelDiagn
    {
        public string ModalName { get; set; }
        public string SWVersion { get; set; }
        public string HWVersion { get; set; }
        public string CheckSum { get; set; }
        public string EuroDuplexKft { get; set; }
        public string FiscalTime { get; set; }
        public string LastRegisterTime { get; set; }
        public string SerialNumber { get; set; }
        public string ApNum { get; set; }
        public string IMEI { get; set; }
        public string IMSI { get; set; }
        public string ICCID { get; set; }
        public string LastZ { get; set; }
        public string LastZTime { get; set; }
        public string CurrentZ { get; set; }
        public string CurrentTime { get; set; }
        public string Status { get; set; }
        public string TaxNumber { get; set; }
        public string IRS { get; set; }
        public string Company { get; set; }
        public string Address { get; set; }
        public string FileSize { get; set; }
        public string PollTime { get; set; }
        public string LastSendXmlNumber { get; set; }
        public string TotalXmlNumber { get; set; }
        /// <summary>
        /// Holds a .NET custom date-time pattern of year, month, day, hours and minutes. Nothing in
        /// this class applies it to the time strings.
        /// </summary>
        public readonly string dateformat = "yyyy-MM-dd HH:mm";
    }
}
