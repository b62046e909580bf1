/*
 * Represents one application's license on this machine. It fixes the application code and this
 * computer's activation code at construction. It then resolves an expiry date from either a serial
 * license code or an attached license file.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Runtime.Serialization.Formatters.Binary;

namespace ZALVOLOR.Licensing
{
	public class License
	{
		public string ApplicationCode {get; private set;}
		public string ActivationCode {get; private set;}
		public virtual string LicenseCode { get; set; }
		public virtual LicenseFile LicenseFile { get; set; }

		private DateTime? expiryDate = null;
		/// <summary>
		/// Makes ExpiryDate compute once; later changes to LicenseCode or LicenseFile are not seen
		/// after the first read.
		/// </summary>
		private bool dateChecked = false;


		public DateTime? ExpiryDate
		{
			get
			{
				if (!dateChecked)
				{
					dateChecked = true;
					// A non-empty serial takes precedence over a license file; with neither, the
					// expiry is null.
					if (!string.IsNullOrEmpty(LicenseCode))
					{
						// Yields null for a malformed or mismatched serial.
						expiryDate = LicenseCodeUtils.GetLicenseCodeExpiryDate(this.ApplicationCode, this.ActivationCode, LicenseCode);
					}
					else if (this.LicenseFile != null)
					{
						expiryDate = this.LicenseFile.ExpiryDate;
					}
					else
					{
						expiryDate = null;
					}
				}

				return expiryDate;
			} 
		}

		
		public License(string applicationCode)
		{
			this.ApplicationCode = applicationCode;
			// Runs the WMI-based machine probes, so construction can be slow.
			this.ActivationCode = ComputerInformation.GetActivationCode();
		}
	}
}
