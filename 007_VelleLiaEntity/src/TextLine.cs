/*
 * Describes one line of printable text with a position and a set of formats, and packs them into a
 * single prefix character. The prefix starts at 128, and bits are added for the position and for
 * each distinct format. GetLinetextWithFormatCharacter puts that character, a newline and the text
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelleLia.Entity
{
    public class TextLine
    {
        public List<TextFormatEnum> formats { get; set; }

        public TextPositionEnum position { get; set; }

        public string linetext { get; set; }

        /// <summary>
        /// A new line defaults to an empty format list and centred position.
        /// </summary>
        public TextLine()
        {
            formats = new List<TextFormatEnum>();
            position = TextPositionEnum.Center;
        }

        public TextLine(List<TextFormatEnum> formats, TextPositionEnum position, string linetext)
        {
            this.formats = formats;
            this.position = position;
            this.linetext = linetext;
        }


        /// <summary>
        /// Example: Center with Bold gives 128 + 2 + 8 = 138; Right with Bold, Double and UnderLine
        /// gives 128 + 4 + 56 = 188. A position outside the three cases adds nothing.
        /// </summary>
        public char GetFormatCharacter()
        {
            int baseChar = 128;

            switch (position)
            {
                case TextPositionEnum.Left:
                    baseChar++;
                    break;
                case TextPositionEnum.Center:
                    baseChar += 2;
                    break;
                case TextPositionEnum.Right:
                    baseChar += 4;
                    break;
            }

            // Distinct keeps a repeated format from adding its value twice, so Bold listed twice
            // still adds 8. Normal adds nothing, and a null formats list makes Distinct throw
            // ArgumentNullException.
            foreach (TextFormatEnum item in formats.Distinct<TextFormatEnum>())
            {
                switch (item)
                {
                    case TextFormatEnum.Bold:
                        baseChar += 8;
                        break;
                    case TextFormatEnum.Double:
                        baseChar += 16;
                        break;
                    case TextFormatEnum.UnderLine:
                        baseChar += 32;
                        break;
                    case TextFormatEnum.Normal:
                        break;
                }
            }

            return (char)baseChar;
        }

        /// <summary>
        /// String.Concat treats a null linetext as empty, so the result is then just the format
        /// character and the newline.
        /// </summary>
        public string GetLinetextWithFormatCharacter()
        {
            return String.Concat(this.GetFormatCharacter().ToString(), "\n", this.linetext);
        }
    }
}
