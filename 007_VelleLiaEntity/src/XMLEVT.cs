/*
 * Adds EVC and EVD to the shared XMLBase fields, copied unchanged from FXMLEVT after the base has
 * copied its own.
 */
using VelleLia.Entity.Results;
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    public class XMLEVT : XMLBase
    {
        public string EVC { get; set; }
        public string EVD { get; set; }
        public XMLEVT() { }

        internal XMLEVT(FXMLEVT input) : base(input)
        {
            EVC = input.EVC;
            EVD = input.EVD;
        }
    }
}
