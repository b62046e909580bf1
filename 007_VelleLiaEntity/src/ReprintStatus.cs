/*
 * Reads the reprint flag from text: "1" sets IsReprint true, "0" sets it false, and any other
 * value, null included, throws FisCatConversionException carrying that value.
 */
using VelleLia.Entity.Results;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    public class RePrintStatus
    {
        public bool IsReprint { get; set; }
        public RePrintStatus() { }
        internal RePrintStatus(FRePrintStatus input)
        {
            if (input.status == "1")
            {
                IsReprint = true;
            }
            else if (input.status == "0")
            {
                IsReprint = false;
            }
            else
            {
                throw new FisCatConversionException("ReprintStatus", input.status);
            }
        }
    }
}
