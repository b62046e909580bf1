namespace VelleLia.Entity
{
    /// <summary>
    /// Nyomtató sűrűsége
    /// </summary>
    public class PrinterDensity
    {

        /// <summary>
        /// Sűrűsége a printernek
        /// </summary>
        public int Density { get; set; }

        public PrinterDensity() { }

        internal PrinterDensity(Results.FPrinterDensity input)
        {
            // Throws through the converter when the density is not an integer.
            this.Density = ConverterHelp.TryInt(input.Density, "Density");
        }

    }
}
