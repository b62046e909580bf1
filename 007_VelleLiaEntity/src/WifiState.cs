/*
 * Reads the Wi-Fi state from text: "1" gives true, "0" gives false, and any other value, null
 * included, throws FisCatConversionException naming WifiState and the value.
 */
using VelleLia.Entity.Results;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    public class WifiState
    {
        public bool State { get; set; }
        public WifiState() { }
        internal WifiState(FWifiState input)
        {
            if (input.state == "1")
            {
                State = true;
            }
            else if (input.state == "0")
            {
                State = false;
            }
            else
            {
                throw new FisCatConversionException(nameof(WifiState), input.state);
            }
        }
    }
}
