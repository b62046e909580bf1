/*
 * Turns enum values into display text by reading, through reflection, the DescriptionAttribute
 * placed on each enum member. The four overloads share one body and differ only in the enum type
 * they extend.
 */
using System.ComponentModel;

namespace VelleLia.Entity
{
    static class MyEnumExtensions
    {
        /// <summary>
        /// Looks up the field whose name equals val.ToString(). A value that matches no declared
        /// member, such as a cast number, gives a null field and a NullReferenceException.
        /// </summary>
        internal static string GetDescriptionString(this PaymentEnum val)
        {
            var attributes = (DescriptionAttribute[])val
       .GetType()
       .GetField(val.ToString())
       .GetCustomAttributes(typeof(DescriptionAttribute), false);
            // A member without a Description attribute yields an empty string rather than its
            // member name.
            if (attributes.Length == 0)
            {
                return string.Empty;
            }
            return attributes[0].Description;
        }

        internal static string GetDescriptionString(this BarcodeTypeEnum val)
        {
            var attributes = (DescriptionAttribute[])val
       .GetType()
       .GetField(val.ToString())
       .GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return string.Empty;
            }
            return attributes[0].Description;
        }

        internal static string GetDescriptionString(this DiscountModeEnum val)
        {
            var attributes = (DescriptionAttribute[])val
      .GetType()
      .GetField(val.ToString())
      .GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return string.Empty;
            }
            return attributes[0].Description;
        }

        internal static string GetDescriptionString(this OriginalReceiptTypeEnum val)
        {
            var attributes = (DescriptionAttribute[])val
      .GetType()
      .GetField(val.ToString())
      .GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return string.Empty;
            }
            return attributes[0].Description;
        }
    }
}
