/*
 * Holds a customer's name, postal address parts and tax number; the internal constructor copies
 * all seven strings from FReceiptCustomer unchanged, so null or empty values pass through as they
 * are.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class ReceiptCustomer
    {
        public string Name { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string StreetName { get; set; }
        public string StreetType { get; set; }
        public string HouseNumber { get; set; }
        public string TaxNumber { get; set; }
        public ReceiptCustomer() { }
        internal ReceiptCustomer(FReceiptCustomer input)
        {
            Name = input.Name;
            ZipCode = input.ZipCode;
            City = input.City;
            StreetName = input.StreetName;
            StreetType = input.StreetType;
            HouseNumber = input.HouseNumber;
            TaxNumber = input.TaxNumber;
        }
    }
}
