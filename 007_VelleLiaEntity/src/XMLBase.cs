/*
 * Holds the three strings shared by the XML row types, RSR, LogDateTime and Hash, copied
 * unchanged; the derived constructors call this one first.
 */
using VelleLia.Entity.Results;
using System.Xml.Serialization;

namespace VelleLia.Entity
{
    public class XMLBase
    {
        public string RSR { get; set; }
        public string LogDateTime { get; set; }
        public string Hash { get; set; }

        public XMLBase() { }

        internal XMLBase(FXMLBase input)
        {
            RSR = input.RSR;
            LogDateTime = input.LogDateTime;
            Hash = input.Hash;
        }
    }
}
