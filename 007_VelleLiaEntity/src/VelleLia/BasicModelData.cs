/*
 * Collects a device's versions, checksum, model name and company data, copied once from a
 * ModelDiagn in the constructor. The device status is not stored but read from the static
 * FisCatCall.fisCatStatus on each access, so it shows whatever that shared field holds at that
 * moment.
 */
using VelleLia;
using VelleLia.Calls;
using VelleLia.Entity;

namespace VelleLia
{
    public class BasicModelData
    {
        public string ApNumber { get; private set; }
        public string SWVersion { get; set; }
        public string HWVersion { get; set; }
        public string CheckSum { get; set; }
        public string ModalName { get; set; }
        public Company CompanyData { get; set; }
        public FisCatStatus FisCatDeviceStatus { get { return FisCatCall.fisCatStatus; } }
        public BasicModelData()
        {
        }
        public BasicModelData(ModelDiagn input)
        {
            ApNumber = input.ApNum;
            SWVersion = input.SWVersion;
            HWVersion = input.HWVersion;
            CheckSum = input.CheckSum;
            ModalName = input.ModalName;
            CompanyData = new Company(input.Company,input.Address,input.TaxNumber);
        }
    }
}
