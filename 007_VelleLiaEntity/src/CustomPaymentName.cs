using System.Collections.Generic;

namespace VelleLia.Entity
{
    /// <summary>
    /// Felhasználó által beprogramozható fizetési akcióok adatai
    /// </summary>
    public class CustomPaymentName
    {

        /// <summary>
        /// Darab
        /// </summary>
        public int Count{ get; set; }

        /// <summary>
        /// Elnevezés
        /// </summary>
        public List<string> Name{ get; set; }

        public CustomPaymentName() { }

        internal CustomPaymentName(Results.FCustomPaymentName input)
        {
            this.Count = ConverterHelp.TryInt(input.count, "CustomerPaymentCount");
            this.Name = input.name;
        }
    }
}
