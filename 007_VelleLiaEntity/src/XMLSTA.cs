/*
 * Adds six strings, SST to SCC, to the shared XMLBase fields. The base copies RSR, LogDateTime and
 * Hash first, then each value is copied from FXMLSTA unchanged with no parsing.
 */
using VelleLia.Entity.Results;
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    public class XMLSTA : XMLBase
    {
        public string SST { get; set; }
        public string SFL { get; set; }
        public string SSG { get; set; }
        public string SAC { get; set; }
        public string SMT { get; set; }
        public string SCC { get; set; }

        public XMLSTA() { }

        internal XMLSTA(FXMLSTA input) : base(input)
        {
            SST = input.SST;
            SFL = input.SFL;
            SSG = input.SSG;
            SAC = input.SAC;
            SMT = input.SMT;
            SCC = input.SCC;
        }
    }
}
