/*
 * Builds an advertisement from a raw device value: the first line is the numeric display mode and
 * the remaining lines are the message text.
 */
using System;
using VelleLia.Exceptions;

namespace VelleLia.Entity
{
    /// <summary>
    /// Reklámüzenet típusa és érteke
    /// </summary>
    public class Advertisement
    {
        /// <summary>
        /// Display mód
        /// </summary>
        public DisplayEnum Display { get; set; }
        /// <summary>
        /// Reklámüzenet
        /// </summary>
        public string AdvertismentMessage { get; set; } 

        public Advertisement() { }

        internal Advertisement(Results.FAdvertisement input)
        {
            var lines = input.FisCatValue.Split('\n');
            int displayMode;

            // A non-numeric first line throws a FisCatConversionException. The number is checked
            // with Helper.EnumCheck before it is cast to DisplayEnum.
            if (!int.TryParse(lines[0], out displayMode)) throw new FisCatConversionException("DisplayMode", input.FisCatValue);

            Helper.EnumCheck<DisplayEnum>(displayMode);

            Display = (DisplayEnum)displayMode;
            // Rejoins the lines from index 1 with newlines. For example, "2\nHi\nThere" gives mode
            // 2 and the message "Hi\nThere". A value with only one line gives an empty message.
            AdvertismentMessage = string.Join("\n",lines, 1, lines.Length - 1);
        }
    }
}
