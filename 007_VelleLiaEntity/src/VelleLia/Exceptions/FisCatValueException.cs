/*
 * Derives from the shared base exception without adding members, so handlers can catch it alone or
 * together with its siblings.
 */
namespace VelleLia.Exceptions
{
    using System;

    public class FisCatValueException
        : FisCatBaseException
    {
        public FisCatValueException() : base()
        {
        }

        public FisCatValueException(string message) : base(message)
        {
        }

        public FisCatValueException(string message,
                                    Exception inner) : base(message, inner)
        {
        }
    }
}
