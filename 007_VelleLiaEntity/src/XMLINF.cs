/*
 * Extends XMLBase with a long set of string fields. The base copies RSR, LogDateTime and Hash
 * first, then this constructor copies every field of FXMLINF one to one with no parsing or checks,
 * so null or empty values stay as they are. The fields fall into groups: three-letter codes, a
 * name and address block, a Company address block, and more codes with a model name and APNumber.
 */
using System.Xml.Serialization;
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class XMLINF : XMLBase
    {
        public string DTY { get; set; }
        public string DRV { get; set; }
        public string DFW { get; set; }
        public string DFH { get; set; }
        public string DMT { get; set; }
        public string DMF { get; set; }
        public string DME { get; set; }
        public string DMS { get; set; }
        public string AKN { get; set; }
        public string TSZ { get; set; }

        /// <summary>
        /// This address block keeps street type and house number apart from the street name, the
        /// same split ReceiptCustomer uses.
        /// </summary>
        public string Name { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string StreetName { get; set; }
        public string StreetType { get; set; }
        public string HouseNumber { get; set; }
        public string VAT { get; set; }
        public string GSM { get; set; }

        /// <summary>
        /// This second address block is stored separately from the first and is not filled from it.
        /// </summary>
        public string CompanyName { get; set; }
        public string CompanyZip { get; set; }
        public string CompanyCity { get; set; }
        public string CompanyStreet { get; set; }
        public string CompanyStreetType { get; set; }
        public string CompanyHouseNumber { get; set; }

        public string DeviceModelName { get; set; }
        public string DPV { get; set; }
        public string DPF { get; set; }
        public string DPS { get; set; }
        public string VCC { get; set; }
        public string MIS { get; set; }
        public string APNumber { get; set; }
        public string COM { get; set; }
        public string XMV { get; set; }

        public XMLINF() { }

        /// <summary>
        /// The copy keeps the grouping of the declarations, so a new field needs both a property
        /// here and a line in the matching group.
        /// </summary>
        internal XMLINF(FXMLINF input) : base(input)
        {
            DTY = input.DTY;
            DRV = input.DRV;
            DFW = input.DFW;
            DFH = input.DFH;
            DMT = input.DMT;
            DMF = input.DMF;
            DME = input.DME;
            DMS = input.DMS;
            AKN = input.AKN;
            TSZ = input.TSZ;

            Name = input.Name;
            ZipCode = input.ZipCode;
            City = input.City;
            StreetName = input.StreetName;
            StreetType = input.StreetType;
            HouseNumber = input.HouseNumber;
            VAT = input.VAT;
            GSM = input.GSM;

            CompanyName = input.CompanyName;
            CompanyZip = input.CompanyZip;
            CompanyCity = input.CompanyCity;
            CompanyStreet = input.CompanyStreet;
            CompanyStreetType = input.CompanyStreetType;
            CompanyHouseNumber = input.CompanyHouseNumber;

            DeviceModelName = input.DeviceModelName;
            DPV = input.DPV;
            DPF = input.DPF;
            DPS = input.DPS;
            VCC = input.VCC;
            MIS = input.MIS;
            APNumber = input.APNumber;
            COM = input.COM;
            XMV = input.XMV;
        }
    }
}
