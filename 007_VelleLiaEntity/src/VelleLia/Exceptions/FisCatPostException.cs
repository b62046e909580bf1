/*
 * Adds no state to the shared base exception; it differs from its siblings only by type, so catch
 * clauses can single it out.
 */
namespace VelleLia.Exceptions
{
    using System;

    public class FisCatPostException
        : FisCatBaseException
    {
        public FisCatPostException() : base()
        {
        }

        public FisCatPostException(string message) : base(message)
        {
        }

        public FisCatPostException(string message,
                                   Exception inner) : base(message, inner)
        {
        }
    }
}
