/*
 * Lists payment methods, each tagged with a short code in a Description attribute. The integer
 * values run from 0 to 23 in order, separate from these codes.
 */
using System.ComponentModel;
namespace VelleLia.Entity
{
    public enum PaymentEnum //!< Fizetési módok
    {
        /// <summary>
        /// LocalCash is 0, so it is the default value of this enum.
        /// </summary>
        [Description("P")]
        LocalCash = 0,
        [Description("N")]
        CreditCard = 1,
        /// <summary>
        /// Euro and the five custom foreign currencies share the F prefix, numbered F0 to F5 at
        /// values 2 to 7.
        /// </summary>
        [Description("F0")]
        Euro = 2,
        [Description("F1")]
        CustomForeign1 = 3,
        [Description("F2")]
        CustomForeign2 = 4,
        [Description("F3")]
        CustomForeign3 = 5,
        [Description("F4")]
        CustomForeign4 = 6,
        [Description("F5")]
        CustomForeign5 = 7,
        /// <summary>
        /// Values 8 to 15 carry the codes O1 to O8.
        /// </summary>
        [Description("O1")]
        ErzsebetVoucher = 8,
        [Description("O2")]
        SzechenyiCard = 9,
        [Description("O3")]
        GiftCard = 10,
        [Description("O4")]
        LoyaltyCard = 11,
        [Description("O5")]
        SmartCard = 12,
        [Description("O6")]
        RefundReceipt = 13,
        [Description("O7")]
        Coupon = 14,
        [Description("O8")]
        Other = 15,
        /// <summary>
        /// Custom payments 1 to 8 carry U1 to U8 at values 16 to 23.
        /// </summary>
        [Description("U1")]
        CustomPayment1 = 16,
        [Description("U2")]
        CustomPayment2 = 17,
        [Description("U3")]
        CustomPayment3 = 18,
        [Description("U4")]
        CustomPayment4 = 19,
        [Description("U5")]
        CustomPayment5 = 20,
        [Description("U6")]
        CustomPayment6 = 21,
        [Description("U7")]
        CustomPayment7 = 22,
        [Description("U8")]
        CustomPayment8 = 23,
    }
}
