/*
 * Maps the device's Bluetooth state string to a boolean, where "1" means enabled and "0" means
 * disabled.
 */
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    /// <summary>
    /// Blutooth állapota
    /// </summary>
    public class BlueToothState
    {
        /// <summary>
        /// TRUE - engedélyezett
        /// FALSE - tiltott
        /// </summary>
        public bool State { get; set; }

        public BlueToothState() { }
        
        internal BlueToothState(Results.FBlueToothState input)
        {
            if (input.state == "1")
            {
                this.State = true;
                return;
            }

            if (input.state == "0")
            {
                this.State = false;
                return;
            }

            // Any other text reaches this line and throws FisCatConversionException. This includes
            // a null value and padded text such as " 1".
            throw new FisCatConversionException("BlueToothState", input.state);
        }
    }
}
