/*
 * Holds one payment amount tagged with its payment type and formats it as text, with the code
 * taken from the enum description and the amount written with a dot separator. CanUseDecimal marks
 * which payment types take whole amounts only, and IsAmountOk applies that rule to the current
 * Amount.
 */
using System;
using System.Linq;
using VelleLia;
using VelleLia.Entity;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    public class CashChange
    {
        public PaymentEnum Currency { get; set; }
        public decimal Amount { get; set; }
        public CashChange(PaymentEnum currency)
        {
            this.Amount = decimal.Zero;
            this.Currency = currency;
        }
        public CashChange(PaymentEnum currency, decimal amount)
        {
            this.Amount = amount;
            this.Currency = currency;
        }
        public string GetFullString()
        {
            // Joins the code and the amount with a comma. For example, a code C and 1500.5m give
            // "C,1500.5", and the amount shows at most ten decimals.
            return MyEnumExtensions.GetDescriptionString(this.Currency) + "," + this.Amount.GetDecimalStringWithDot();
        }
        public string GetCurrencyCode()
        {
            return MyEnumExtensions.GetDescriptionString(this.Currency);
        }
        public string GetAmountString()
        {
            return this.Amount.GetDecimalStringWithDot();
        }

        /// <summary>
        /// Can the amount of the currency have decimal places.
        /// </summary>
        /// <returns></returns>
        public bool CanUseDecimal()
        {

            // The array is rebuilt on each call, and any payment type not listed here is allowed
            // decimals.
            PaymentEnum[] wholeAmountOnlyPayments = new PaymentEnum[] {
            PaymentEnum.Coupon,
            PaymentEnum.CustomPayment1,
            PaymentEnum.CustomPayment2,
            PaymentEnum.CustomPayment3,
            PaymentEnum.CustomPayment4,
            PaymentEnum.CustomPayment5,
            PaymentEnum.CustomPayment6,
            PaymentEnum.CustomPayment7,
            PaymentEnum.CustomPayment8,
            PaymentEnum.ErzsebetVoucher,
            PaymentEnum.GiftCard,
            PaymentEnum.LocalCash,
            PaymentEnum.LoyaltyCard,
            PaymentEnum.RefundReceipt,
            PaymentEnum.SmartCard,
            PaymentEnum.SzechenyiCard
            };
            if (wholeAmountOnlyPayments.Contains(this.Currency))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check the amount has no decimal places if the currency can't use decimals.
        /// </summary>
        /// <returns></returns>
        public bool IsAmountOk()
        {
            if (!CanUseDecimal())
            {
                // The check reads the decimal's scale, not whether the fraction is zero. So 5.00m
                // counts as two places and fails for a whole-only type, while 5m passes.
                if (Amount.GetDecimalPlaces() != 0)
                {
                    return false;
                }
            }
            return true;

        }

    }
}
