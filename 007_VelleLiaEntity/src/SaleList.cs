/*
 * Converts an FSaleList into an array of SaleListItem objects.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class SaleList
    {
        public SaleListItem[] Items { get; set; }
        public SaleList() { }
        internal SaleList(FSaleList input)
        {
            // A null input array stays null instead of becoming empty; otherwise the result has
            // the same length and order, one SaleListItem per input item.
            if (input.Items == null)
            {
                Items = null;
                return;
            }
            Items = new SaleListItem[input.Items.Length];
            for (int i = 0; i < input.Items.Length; i++)
            {
                Items[i] = new SaleListItem(input.Items[i]);
            }
        }
    }
}
