/*
 * Base exception that each other exception type here derives from, so one catch of this type
 * handles them all.
 */
namespace VelleLia.Exceptions
{
    using System;

    public class FisCatBaseException
        :  Exception
    {
        public FisCatBaseException() : base()
        {
        }
        
        public FisCatBaseException(string message) : base(message)
        {
        }

        public FisCatBaseException(string message, 
                                   Exception inner) : base(message, inner)
        {
        }
    }
}
