/*
 * Loads every *.xml license file in a folder and treats the set as valid for an application when
 * at least one file is valid. Files with a bad signature are dropped at load time. A file that
 * fails a binding or application check counts as not valid instead of aborting the search.
 */
using System.Collections.Generic;
using System.IO;

namespace ZALVOLOR.Licensing
{
    public sealed class LicenseFileCollection
    {
        public List<LicenseFile> LicenseFiles { get; private set; }

        public int NumberOfLicenses
        {
            get
            {
                return LicenseFiles.Count;
            }
        }

        public LicenseFileCollection()
        {
            LicenseFiles = new List<LicenseFile>();
        }

        public LicenseFileCollection(string path)
        {
            if (!Directory.Exists(path))
            {
                // A missing directory is reported as FileNotFoundException carrying the path.
                throw new FileNotFoundException(path);
            }

            DirectoryInfo d = new DirectoryInfo(path);
            FileInfo[] licenseFiles = d.GetFiles("*.xml");
            LicenseFiles = new List<LicenseFile>();
            foreach (FileInfo f in licenseFiles)
            {
                try
                {
                    // Only LicenseNotValidException is swallowed; other load errors such as
                    // malformed XML abort the constructor.
                    this.AddLicenseFile(f.FullName);
                }
                catch (LicenseNotValidException)
                { }
            }
        }

        public void AddLicenseFile(string path)
        {
            LicenseFile licenseFile = LicenseFile.Load(path);
            LicenseFiles.Add(licenseFile);
        }

        public bool IsLicenseValid(string applicationCode)
        {
            return IsLicenseValid(applicationCode, null);
        }

        /// <summary>
        /// False for an empty collection.
        /// </summary>
        public bool IsLicenseValid(string applicationCode, string featureCode)
        {
            bool isValid = false;

            foreach (LicenseFile f in LicenseFiles)
            {
                try
                {
                    // Every file is evaluated, with no early exit once one succeeds; a thrown
                    // mismatch leaves isValid unchanged.
                    isValid |= f.IsLicenseValid(applicationCode, featureCode);
                }
                catch (ZALVOLOR.Licensing.LicenseNotValidException)
                { }
            }

            return isValid;
        }
    }
}
