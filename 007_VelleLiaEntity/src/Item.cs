namespace VelleLia.Entity
{
    /// <summary>
    /// Fizetés elem
    /// </summary>
    public class Item
    {
        /// <summary>
        /// Megnevezés
        /// </summary>
        public string ItemName { get; set; }
        
        /// <summary>
        /// Fizetés típus és összeg
        /// </summary>
        public string Amount { get; set; }

        public Item() { }

        /// <summary>
        /// Both values are copied as raw strings; the amount is not parsed.
        /// </summary>
        internal Item(Results.FItem input)
        {
            this.ItemName = input.itemname;
            this.Amount = input.amount;
        }
    }

}
