/*
 * Another type-only subclass of the shared base exception; the message and inner exception go
 * unchanged to the base constructors.
 */
namespace VelleLia.Exceptions
{
    using System;

    public class FisCatStatusException
        : FisCatBaseException
    {
        public FisCatStatusException() : base()
        {
        }

        public FisCatStatusException(string message) : base(message)
        {
        }

        public FisCatStatusException(string message,
                                     Exception inner) : base(message, inner)
        {
        }
    }
}
