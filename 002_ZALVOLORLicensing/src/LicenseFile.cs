/*
 * Models a signed XML license bound optionally to a computer name, MAC and hardware id, with an
 * expiry date and per-feature expiries. Load checks that the file exists and verifies its XML
 * signature with an RSA public key embedded as a resource. Only then does it deserialize the file
 * through LicenseFileSerializer. IsLicenseValid checks the machine bindings, then the application
 * code, then the expiry, then an optional feature. Binding and application mismatches throw
 * LicenseNotValidException, while expiry and missing features return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ZALVOLOR.Licensing
{
	[Serializable]
	public sealed class LicenseFile
	{
        #region Public Properties

		/// <summary>
		/// Compared for exact equality with the license code of an Applications.Apps entry.
		/// </summary>
		public string ApplicationCode { get; set; }
        /// <summary>
        /// Empty or null means the license is not bound to a computer name; Mac and HardwareId
        /// follow the same rule.
        /// </summary>
        public string ComputerName { get; set; }
        public string Mac { get; set; }
        public string HardwareId { get; set; }
        public DateTime ExpiryDate { get; set; }
        public long? DemoCountLimit { get; set; }
        public List<Feature> Features { get; set; }
        public string LicensedTo { get; set; }
        public LicenseType Type { get; set; }

        #endregion Public Properties

		#region Member Variables

        /// <summary>
        /// Filled lazily on first check and reused on later calls for this instance.
        /// </summary>
        private string CurrentComputerName { get; set; }
        private string CurrentMac { get; set; }
        private string CurrentHardwareId { get; set; }
		
		#endregion Member Variables

		#region Constructors
		public LicenseFile()
		{
			// Keeps Features non-null for a newly built instance; deserialized files get whatever
			// the XML supplies.
			this.Features = new List<Feature>();
		}
        #endregion Constructors

		#region Public Methods

		#region Load
        /// <summary>
        /// Throws FileNotFoundException or LicenseNotValidException, or returns the deserialized
        /// file, which can be null when the root element does not match.
        /// </summary>
        public static LicenseFile Load(string licensePath)
        {
            if (!System.IO.File.Exists(licensePath))
            {
                throw new System.IO.FileNotFoundException("The license file was not found");
            }

            XmlDocument licenseDoc = new XmlDocument();
            // Prevents the document from fetching external resources it references while loading.
            licenseDoc.XmlResolver = null;
            licenseDoc.Load(licensePath);

            // Read the public key
            string publicKeyText = "";

            // The public key comes from the manifest resource "ZALVOLOR.Licensing.PublicKey.xml";
            // if the name does not match, the stream is null and the reader throws.
            using (System.IO.StreamReader sr = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ZALVOLOR.Licensing.PublicKey.xml")))
            {
                publicKeyText = sr.ReadToEnd();
            }
            RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider();
            publicKey.FromXmlString(publicKeyText);


            // Verify the file signature
            if (!XMLSigning.VerifyXmlDocument(publicKey, licenseDoc))
            {
                throw new LicenseNotValidException("License is corrupt");
            }

            // The file is parsed again from the path, separately from the verified XmlDocument.
            LicenseFile licenseFile = LicenseFileSerializer.Deserialize(licensePath);

            return licenseFile;
        }
		#endregion Load

		#region IsLicenseValid
        public bool IsLicenseValid(string applicationCode)
        {
            return IsLicenseValid(applicationCode, null);
        }

        /// <summary>
        /// Checks run in order computer name, MAC, hardware id, application, expiry and feature;
        /// the first failing binding throws before later checks.
        /// </summary>
        public bool IsLicenseValid(string applicationCode, string featureCode)
        {
            // Verify computer name
            if (!string.IsNullOrEmpty(this.ComputerName))
            {
                if (string.IsNullOrEmpty(this.CurrentComputerName))
                    this.CurrentComputerName = ComputerInformation.GetComputerName();

                // Computer names compare case-insensitively, unlike MAC and hardware id below.
                if (!this.ComputerName.Equals(this.CurrentComputerName, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new LicenseNotValidException("License is not for this computer");
                }
            }

            // Verify MAC
            if (!string.IsNullOrEmpty(this.Mac))
            {
                if (string.IsNullOrEmpty(this.CurrentMac))
                    this.CurrentMac = ComputerInformation.GetMacAddress();

                // Compared exactly against the uppercase hex string without separators that
                // GetMacAddress returns.
                if (!this.Mac.Equals(this.CurrentMac))
                {
                    throw new LicenseNotValidException("License is not for this MAC");
                }
            }

            // Verify HardwareId
            if (!string.IsNullOrEmpty(this.HardwareId))
            {
                if (string.IsNullOrEmpty(this.CurrentHardwareId))
                    this.CurrentHardwareId = ComputerInformation.GetHardwareId();

                if (!this.HardwareId.Equals(this.CurrentHardwareId))
                {
                    throw new LicenseNotValidException("License is not for this hardware id");
                }
            }
            // A null or empty applicationCode skips the application check entirely.
            if (!string.IsNullOrEmpty(applicationCode))
            {
                bool includesApplication = false;
                // Selects catalogue entries whose code contains applicationCode, then passes if
                // any selected code equals this license's ApplicationCode. For example,
                // "RBCPRODUCTION" passes a file whose code is "RBCPRODUCTIONWP".
                var variables = Applications.Apps.Where(variable => variable.LicenseCode.Contains(applicationCode));
                foreach (var item in variables)
                {
                    if (item.LicenseCode != this.ApplicationCode)
                        includesApplication = false;
                    else
                    {
                        includesApplication = true;
                        break;
                    }
                }
                if (!includesApplication)
                {
                    throw new LicenseNotValidException("License is not for this application");
                }
            }


            // Verify expiry date
            if (ExpiryDate < DateTime.Now)
                return false;

            // Verify the feature expiry date
            if (!string.IsNullOrEmpty(featureCode) && Features != null)
            {
                foreach (Feature ft in this.Features)
                {
                    if (ft.FeatureCode == featureCode)
                    {
                        if (ft.ExpiryDate < DateTime.Now)
                            return false;

                        return true;
                    }
                }
                return false;
            }
            return true;
        }
		#endregion IsLicenseValid
		#endregion Public Methods

		#region Nested types
		/// <summary>
		/// A per-feature entry with its own expiry; only FeatureCode and ExpiryDate are read by
		/// IsLicenseValid.
		/// </summary>
		[Serializable]
		public class Feature
		{
            public string FeatureCode { get; set; }
            public DateTime ExpiryDate { get; set; }
            public LicenseType Type { get; set; }
            public long? DemoCountLimit { get; set; }
        }
		#endregion Nested types
	}
}
