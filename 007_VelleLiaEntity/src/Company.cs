/*
 * Plain holder for a company's name, address and tax ID, filled either through the properties or
 * all at once by the three-argument constructor.
 */
namespace VelleLia.Entity
{
    public class Company
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string TaxID { get; set; }
        public Company()
        {

        }
        public Company(string name,string address, string taxid)
        {
            this.Name = name;
            this.Address = address;
            this.TaxID = taxid;
        }
    }
}
