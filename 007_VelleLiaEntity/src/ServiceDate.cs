/*
 * Parses the service date text with the date format the input itself supplies, through
 * ConverterHelp.TryDateTime under the name "ServiceDate".
 */
using VelleLia.Entity.Results;
using System;

namespace VelleLia.Entity
{
    public class ServiceDate
    {
        public DateTime Date { get; set; }
        public ServiceDate() { }
        internal ServiceDate(FServiceDate input)
        {
            Date = ConverterHelp.TryDateTime(input.service_date, "ServiceDate", input.dateformat);
        }
    }
}
