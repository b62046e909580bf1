/*
 * Conversion error under the shared base type, adding a constructor that formats its message.
 */
namespace VelleLia.Exceptions
{
    using System;

    public class FisCatConversionException
        : FisCatBaseException
    {
        public FisCatConversionException() : base()
        {
        }

        public FisCatConversionException(string message) : base(message)
        {
        }

        public FisCatConversionException(string message, 
                                         Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Two string arguments pick this overload; name "age" and value "x" give: The age
        /// conversion failed from: x
        /// </summary>
        public FisCatConversionException(string name,
                                         string value) : base($"The {name} conversion failed from: {value}")
        {
        }
    }
}
