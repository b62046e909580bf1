using System;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    /// <summary>
    /// Device idő
    /// </summary>
    public class DevTime
    {
        public DateTime DeviceTime { get; set;}

        public DevTime() { }

        /// <summary>
        /// The device time is read through the format string of the reply, so the same reply text
        /// can mean different dates under different formats.
        /// </summary>
        internal DevTime(Results.FDevTime input)
        {
            //dateformat -tól függően kell másképpen összerakni

            this.DeviceTime = ConverterHelp.TryDateTime(input.fiscatString, "DeviceTime", input.stringformat);
        }
    }
}
