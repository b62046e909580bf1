using System;
using System.Linq;
using VelleLia.Entity;
using VelleLia;

namespace VelleLia.Exceptions
{
    /// <summary>
    /// NORRELIXFisCat Call DLL request Exception class.
    /// </summary>
    public class FisCatRequestException : FisCatBaseException
    {
        public FisCatRequestException(string code, string message)
            : base("FisCat Error: " + message)
        {
            // The device code is kept in Data under "Code", and GetErrorCode reads it back. The
            // message always starts with "FisCat Error: ".
            this.Data.Add("Code", code);
        }
        /// <returns>Get the error code value from Exception Data.</returns>
        public string GetErrorCode()
        {
            // Returns null when the stored code is null.
            return Data["Code"]?.ToString();
        }
    }

}
