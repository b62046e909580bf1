/*
 * Holds the payment items of a payment reply, each converted from the raw item1 entries into an
 * Item.
 */
using System.Collections.Generic;

namespace VelleLia.Entity
{
    /// <summary>
    /// Fizetési lista
    /// </summary>
    public class PayList
    {
        public List<Item> Items { get; set; }
        /// <summary>
        /// This constructor also creates an empty list, so Items is not null after construction.
        /// </summary>
        public PayList() 
        { 
            Items = new List<Item>();
        }

        internal PayList(Results.FPaylist input)
        {
            this.Items = new List<Item>();
            foreach (var item in input.item1)
            {
                this.Items.Add(new Item(item));
            }
        }
    }
}
