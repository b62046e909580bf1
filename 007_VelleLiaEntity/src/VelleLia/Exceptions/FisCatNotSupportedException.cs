/*
 * Subclass of the shared base exception with no state of its own; its constructors only forward
 * the message and inner exception unchanged.
 */
namespace VelleLia.Exceptions
{
    using System;
    
    public class FisCatNotSupportedException
        : FisCatBaseException
    {
        public FisCatNotSupportedException() : base()
        {
        }

        public FisCatNotSupportedException(string message) : base(message)
        {
        }

        public FisCatNotSupportedException(string message,
                                           Exception inner) : base(message, inner)
        {
        }
    }
}
