/*
 * Holds the two strings NCC and ECC copied from FXMLOCC; unlike the other XML row types, it does
 * not derive from XMLBase.
 */
using VelleLia.Entity.Results;
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    public class XMLOCC
    {
        public string NCC { get; set; }
        public string ECC { get; set; }
        public XMLOCC() { }
        internal XMLOCC(FXMLOCC input)
        {
            NCC = input.NCC;
            ECC = input.ECC;
        }
    }
}
