namespace VelleLia.Entity
{
    /// <summary>
    /// Nap nyitás eredménye
    /// </summary>
    public class OpenFiscalDay
    {
        /// <summary>
        /// Z szám
        /// </summary>
        public int Zcount { get; set; }

        public OpenFiscalDay() { }

        internal OpenFiscalDay(Results.FOpenFiscalDay input)
        {
            // The Z count is read from the status field of the reply.
            this.Zcount = ConverterHelp.TryInt(input.status, "Zcount");
        }
    }
}
