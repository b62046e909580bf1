namespace VelleLia.Entity
{
    /// <summary>
    /// Bridge is 0, so an unset field reads as Bridge mode.
    /// </summary>
    public enum USBModeEnum //!< Usb kommunikáció módja
    {
        Bridge = 0, //!< Bridge üzemmód
		VirtualSerialPort = 1 //!< Virtuális soros port
    }
}
