/*
 * Holds a single tail line copied unchanged from FTailMessage.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class TailMessage
    {
        public string TailLine { get; set; }
        public TailMessage() { }
        internal TailMessage(FTailMessage input)
        {
            TailLine = input.TailLine;
        }
    }
}
