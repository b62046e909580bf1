/*
 * Parses the port type reply as an integer, checks it with Helper.EnumCheck against PortTypeEnum,
 * and then casts it into Type.
 */
using System;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    /// <summary>
    /// Port típus
    /// </summary>
    public class ComPortStatus
    {
        public PortTypeEnum Type { get; set; }

        public ComPortStatus() { }

        internal ComPortStatus(Results.FComPortStatus input)
        {
            var type = ConverterHelp.TryInt(input.Type, "PortType");
            Helper.EnumCheck<PortTypeEnum>(type);
            this.Type = (PortTypeEnum)type;
        }
    }
}
