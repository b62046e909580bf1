/*
 * Holds the subtotal limit as an int parsed from the input's Limit text through
 * ConverterHelp.TryInt.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class SubtotalLimit
    {
        public int Limit { get; set; }

        public SubtotalLimit() { }

        internal SubtotalLimit(FSubtotalLimit input)
        {
            Limit = ConverterHelp.TryInt(input.Limit, nameof(Limit));
        }
    }
}
