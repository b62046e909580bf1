/*
 * Simple catalogue records for a licensed product and its optional features, each showing its Name
 * when converted to a string, as in list displays.
 */
using System.Collections.Generic;

namespace ZALVOLOR.Licensing
{
    public class LicensedApplication
    {
        public string Name { get; set; }
        public string LicenseCode { get; set; }
        /// <summary>
        /// Left null for every entry in Applications.Apps.
        /// </summary>
        public List<LicensedApplicationFeature> Features { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
    public class LicensedApplicationFeature
    {
        public string Name { get; set; }
        public string LicenseCode { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
