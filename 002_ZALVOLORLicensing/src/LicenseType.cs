/*
 * Kind of license: full, trial or demo. LicenseFile, its Feature entries and LicenseRequestFile
 * store it, but the validity checks shown do not read it.
 */
namespace ZALVOLOR.Licensing
{
    public enum LicenseType
    {
        Full,
        Trial,
        Demo
    }
}
