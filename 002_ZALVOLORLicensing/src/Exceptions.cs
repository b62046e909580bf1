/*
 * Defines the licensing exception hierarchy, rooted at LicenseException, so callers can catch
 * every licensing error or just the specific kinds.
 */
using System;

namespace ZALVOLOR.Licensing
{
	public class LicenseException: ApplicationException
	{
		#region Constructors
		public LicenseException() { }

		public LicenseException(string message) : base(message) { }


		public LicenseException(string message, Exception innerException) : base(message, innerException) { }
		#endregion
	}
	

	/// <summary>
	/// Thrown by LicenseFile for a bad signature or a machine or application mismatch.
	/// LicenseFileCollection catches this type to skip such files.
	/// </summary>
	public class LicenseNotValidException: LicenseException
	{
		public LicenseNotValidException() : base() { }

		public LicenseNotValidException(string message) : base(message) { }


		public LicenseNotValidException(string message, Exception innerException) : base(message, innerException) { }
	}

	
	public class LicenseExpiredException: LicenseException
	{
		public LicenseExpiredException() : base() { }
		
		public LicenseExpiredException(string message) : base(message) { }



		public LicenseExpiredException(string message, Exception innerException) : base(message, innerException) { }
	}
}
