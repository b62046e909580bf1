using VelleLia;
using VelleLia.Entity;

namespace VelleLia.Entity
{
    public class Customer
    {
        /// <summary>
        /// Name of the customer 
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Tax number of the customer 
        /// </summary>
        public string taxRefNum { get; set; }
        /// <summary>
        /// 4-digit postal code 
        /// </summary>
        public string postCode { get; set; }
        /// <summary>
        /// Name of the city 
        /// </summary>
        public string city { get; set; }
        /// <summary>
        /// Address 
        /// </summary>
        public string address { get; set; }
        /// <summary>
        /// Street type 
        /// </summary>
        public string streetType { get; set; }
        /// <summary>
        /// House number
        /// </summary>
        public string houseNumber { get; set; }
        /// <summary>
        /// Seven tab-separated fields, with the tax number first. Null fields become empty strings,
        /// so the field count stays seven.
        /// </summary>
        public string CustomerString()
        {
            return this.taxRefNum + "\t" + this.name + "\t" + this.postCode + "\t" + this.city + "\t" + this.address + "\t" + this.streetType + "\t" + this.houseNumber;
        }
        /// <summary>
        /// Gives exactly the same text as CustomerString.
        /// </summary>
        public override string ToString()
        {
            return this.taxRefNum + "\t" + this.name + "\t" + this.postCode + "\t" + this.city + "\t" + this.address + "\t" + this.streetType + "\t" + this.houseNumber;
        }
    }
}
