/*
 * Carries the machine and customer details, which are computer name, MAC, hardware id, customer
 * and license type, from which a bound LicenseFile can be issued.
 */
using System;

namespace ZALVOLOR.Licensing
{
    [Serializable]
    public class LicenseRequestFile
    {
        public string ApplicationCode { get; set; }
        public string LicensedTo { get; set; }
        public string ComputerName { get; set; }
        public string Mac { get; set; }
        public string HardwareId { get; set; }

        public LicenseType Type { get; set; }
    }
}
