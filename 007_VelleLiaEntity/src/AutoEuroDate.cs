using System;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    /// <summary>
    /// Auto Euro Dátumok
    /// </summary>
    public class AutoEuroDate
    {

        /// <summary>
        /// A benzinkúton való automatikus átállás eurózásra 
        /// első ügylet idejét tartalmazó mező.
        /// </summary>
        public DateTime PrepareDate { get; set; }

        /// <summary>
        ///  Helyi idő szerinti érték, amely jelzi, 
        ///  hogy mikortól van a benzinkúton euróban eladás.
        /// </summary>
        public DateTime IntoEuroDate { get; set; }


        /// <summary>
        /// Az áfafizetésre szóló ‘Huf’ felirat meg fog jelenni, 
        /// helyette euró felirat fog megjelenni
        /// </summary>
        public DateTime EndPrintFtDate { get; set; }

        public AutoEuroDate() { }

        /// <summary>
        /// All three dates are parsed with the same format string taken from the reply, and a
        /// failing parse is reported under the matching property name.
        /// </summary>
        internal AutoEuroDate(Results.FAutoEuroDate input)
        {
            this.PrepareDate = ConverterHelp.TryDateTime(input.prepare_date, "PrepareDate", input.stringformat);
            this.IntoEuroDate = ConverterHelp.TryDateTime(input.into_euro_date, "IntoEuroDate", input.stringformat);
            this.EndPrintFtDate = ConverterHelp.TryDateTime(input.end_print_ft_date, "EndPrintFtDate", input.stringformat);
        }
    }
}
