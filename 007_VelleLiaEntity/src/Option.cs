namespace VelleLia.Entity
{
    /// <summary>
    /// Opaciók listája és jelentése
    /// </summary>
    public class Option
    {
        /// <summary>
        /// Érték
        /// </summary>
        public bool Value { get; set; }
        /// <summary>
        /// Ami a true, false adatot jelenti
        /// </summary>
        public CheckDataEnum CheckDataType { get; set; }

        public Option() { }

        internal Option(Results.FOption input, CheckDataEnum checkData)
        {
            // Only the exact string "1" means true; any other value, including null, becomes
            // false.
            if (input.FisCatValue == "1")
            {
                this.Value = true;
            }
            else
            {
                this.Value = false;
            }
            this.CheckDataType = checkData;
        }
    }
}
