using System;
using ZALVOLOR.Licensing;

namespace ZALVOLOR.CS300Communication
{
    /// <summary>
    /// The scale's licence check: valid only when a licence file in the program's folder loads and
    /// is valid for the "CS300 Communication DLL" application. Anything that stops the licences
    /// from loading (no file, no public key to verify them) means not valid.
    /// </summary>
    public class LicenseCheck
    {
        public bool IsLicenseValid()
        {
            try
            {
                LicensedApplication application = new Applications()["CS300 Communication DLL"];
                LicenseFileCollection licenses = new LicenseFileCollection(AppDomain.CurrentDomain.BaseDirectory);
                return licenses.IsLicenseValid(application.LicenseCode);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
