/*
 * Holds the working mode, parsed from the input's text value into WorkingModeEnum with
 * ConverterHelp.TryEnum.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class WorkingMode
    {
        public WorkingModeEnum Mode { get; set; }
        public WorkingMode() { }
        internal WorkingMode(FWorkingMode input)
        {
            Mode = ConverterHelp.TryEnum<WorkingModeEnum>(input.FisCatValue);
        }
    }
}
