/*
 * Has the same ReceiptNo shape as FCloseReceipt, inherited, under its own type name.
 */
using System.Xml.Serialization;

namespace VelleLia.Entity.Results
{
    [XmlRoot("RequestLine")]
    public class FCloseRefundReceipt : FCloseReceipt
    {
    }
}
