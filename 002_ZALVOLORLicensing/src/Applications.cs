/*
 * Holds the fixed catalogue of licensable products, pairing each display name with the short
 * license code that license files and serials carry. The static Apps array is shared process-wide
 * and is read in two ways. The instance indexer finds an entry by exact display name.
 * LicenseFile.IsLicenseValid scans Apps for codes containing a requested application code.
 */
using System.Linq;

namespace ZALVOLOR.Licensing
{
    /// <summary>
    /// Instances carry no state; the indexer only reads the static Apps array.
    /// </summary>
    public class Applications
    {
        /// <summary>
        /// License codes are matched elsewhere by substring, so a code that contains another
        /// matters. For example, a request for "RBCPRODUCTION" also selects "RBCPRODUCTIONWP", and
        /// "RIQ" selects every Retail IQ entry. Renaming or adding codes changes which license
        /// files pass. No entry sets Features, so it stays null.
        /// </summary>
        public static LicensedApplication[] Apps = 
        {
            new LicensedApplication()
            {
                // Display names are looked up by exact, case-sensitive equality in the indexer, so
                // spelling here must match the callers' strings.
                Name = "Retail IQ Head Office Licenta Start",
                LicenseCode = "RIQHOST"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Head Office Licenta Standard",
                LicenseCode = "RIQHOSD"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Head Office Licenta Extended",
                LicenseCode = "RIQHOEX"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Head Office Licenta Premium",
                LicenseCode = "RIQHOPR"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Back Office Licenta Start",
                LicenseCode = "RIQBOST"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Back Office Licenta Standard",
                LicenseCode = "RIQBOSD"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Back Office Licenta Extended",
                LicenseCode = "RIQBOEX"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Back Office Licenta Premium",
                LicenseCode = "RIQBOPR"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Back Office with Head Office Licenta Start",
				LicenseCode = "RIQBHST"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Back Office with Head Office Licenta Standard",
				LicenseCode = "RIQBHSD"
            },
            new LicensedApplication()
            {
                Name = "Retail IQ Back Office with Head Office Licenta Extended",
				LicenseCode = "RIQBHEX"
            },
			new LicensedApplication()
            {
                Name = "Retail IQ Back Office with Head Office Licenta Premium",
				LicenseCode = "RIQBHPR"
            },
			new LicensedApplication()
            {
                Name = "Retail IQ POS",
				LicenseCode = "RBCPOS"
            },
            new LicensedApplication()
            {
                Name = "RetailScale V2",
                LicenseCode = "RBCRS2"
            },
            new LicensedApplication()
            {
                Name = "ZALVOLOR.WeighSoftware",
                LicenseCode = "RBCWS"
            },
            new LicensedApplication()
            {
                Name = "ZALVOLOR.Production",
                LicenseCode = "RBCPRODUCTION"
            },
            new LicensedApplication()
            {
                Name = "ZALVOLOR.Production.WorkingPlace",
                LicenseCode = "RBCPRODUCTIONWP"
            },
            new LicensedApplication()
            {
                Name = "ZALVOLOR.ShoppingCard",
                LicenseCode = "RBCSC"
            },
            new LicensedApplication()
            {
                Name = "Marketing Campaign HO",
                LicenseCode = "RBCMCHO"
            },
            new LicensedApplication()
            {
                Name = "Marketing Campaign BO",
                LicenseCode = "RBCMCBO"
            },
            new LicensedApplication()
            {
                Name = "Marketing Campaign FO",
                LicenseCode = "RBCMCFO"
            },
            new LicensedApplication()
            {
                Name = "CS300 Communication DLL",
                LicenseCode = "RBCCSCALEC"
            },
            new LicensedApplication()
            {
                Name = "ZALVOLOR.RetailScale",
                LicenseCode = "RBCRETAILSCALE"
            }
        };

        /// <summary>
        /// Returns the first application whose Name equals applicationName exactly, or null when
        /// none matches, including for a null argument.
        /// </summary>
        public LicensedApplication this[string applicationName]
        {
            get
            {
                // Linear scan over Apps; with duplicate names the earliest entry wins.
                return Apps.Where(a => a.Name == applicationName).FirstOrDefault();
            }
        }
    }
}
