/*
 * Exception distinct only by type; each constructor passes straight to the shared base, so
 * catching the base also catches this one.
 */
namespace VelleLia.Exceptions
{
    using System;

    public class FisCatResponseException
        : FisCatBaseException
    {
        public FisCatResponseException() : base()
        {
        }

        public FisCatResponseException(string message) : base(message)
        {
        }

        public FisCatResponseException(string message,
                                       Exception inner) : base(message, inner)
        {
        }
    }
}
