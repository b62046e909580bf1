/*
 * Adds six strings and a nested XMLOCC to the shared XMLBase fields. The constructor copies the
 * strings unchanged after the base has copied its own.
 */
using VelleLia.Entity.Results;
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    public class XMLOPR : XMLBase
    {
        public string ODS { get; set; }
        public string ODR { get; set; }
        public string ODF { get; set; }
        public string OSF { get; set; }
        public string NET { get; set; }
        public string PRV { get; set; }
        /// <summary>
        /// OCC is a nested object rather than a string, built from the input's OCC by its own
        /// constructor.
        /// </summary>
        public XMLOCC OCC { get; set; }

        public XMLOPR() { }

        internal XMLOPR(FXMLOPR input) : base (input)
        {
            ODS = input.ODS;
            ODR = input.ODR;
            ODF = input.ODF;
            OSF = input.OSF;
            NET = input.NET;
            PRV = input.PRV;
            // The OCC value is passed on as it is; a null input.OCC leaves OCC null.
            OCC = input.OCC == null ? null : new XMLOCC(input.OCC);
        }
    }
}
