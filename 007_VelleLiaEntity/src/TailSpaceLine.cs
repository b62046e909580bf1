/*
 * Holds a size value parsed from FTailSpaceLine's text with ConverterHelp.TryInt.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class TailSpaceLine
    {
        public int Size { get; set; }
        public TailSpaceLine() { }
        internal TailSpaceLine(FTailSpaceLine input)
        {
            Size = ConverterHelp.TryInt(input.Size, nameof(Size));
        }
    }
}
