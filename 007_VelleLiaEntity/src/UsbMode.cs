/*
 * Holds the USB mode, parsed from the input's text value with ConverterHelp.TryEnum.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class UsbMode
    {
        public USBModeEnum Mode { get; set; }
        public UsbMode() { }
        internal UsbMode(FUsbMode input)
        {
            Mode = ConverterHelp.TryEnum<USBModeEnum>(input.FisCatValue);
        }
    }
}
