/*
 * Adds apnumber and LFN to the shared XMLBase fields, copied unchanged from FXMLLON after the base
 * constructor runs.
 */
using VelleLia.Entity.Results;
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    public class XMLLON : XMLBase
    {
        public string apnumber { get; set; }
        public string LFN { get; set; }

        public XMLLON() { }

        internal XMLLON(FXMLLON input) : base(input)
        {
            apnumber = input.apnumber;
            LFN = input.LFN;
        }
    }
}
