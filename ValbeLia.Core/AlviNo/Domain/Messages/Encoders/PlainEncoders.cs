/*
 * Concrete fixed-width encoders for integers, hexadecimal numbers, scaled doubles, strings, single
 * characters and the on/off flag. Each one supplies only Format and Parse. The base class pads the
 * formatted text to the width with leading spaces, and on reading it takes exactly that many
 * characters before Parse sees them.
 */
using System;
using System.Globalization;
using ValbeLia.IxtadorCore.Domain.Model;

namespace ValbeLia.AlviNo.Domain.Messages.Encoders
{
    /// <summary>
    /// A decimal number; int.MinValue stands for no value and is written as spaces.
    /// </summary>
    public class IntEncoder : FixedWidthEncoder<int>
    {
        public IntEncoder(int numberOfCharacters)
            : base(numberOfCharacters)
        {
        }

        protected override string Format(int value)
        {
            // int.MinValue gives empty text, which the base pads to all spaces, for example four
            // spaces at width 4.
            return value == int.MinValue ? string.Empty : value.ToString(CultureInfo.InvariantCulture);
        }

        protected override int Parse(string text)
        {
            // Blank text comes back as int.MinValue, so "no value" round-trips. Otherwise text
            // such as '  -42' parses to -42, since leading spaces are allowed.
            return text.Trim().Length == 0 ? int.MinValue : int.Parse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Upper-case hexadecimal digits; a signed encoder writes negative numbers in two's complement
    /// over its digits, so with four digits -32768 is "8000".
    /// </summary>
    public class HexadecimalEncoder : FixedWidthEncoder<int>
    {
        private readonly bool isSigned;
        private readonly long range;

        public HexadecimalEncoder(int numberOfCharacters, bool isSigned)
            : base(numberOfCharacters)
        {
            this.isSigned = isSigned;
            // The number of values the digits can hold: 4 digits give 1 << 16 = 65536.
            range = 1L << (4 * numberOfCharacters);
        }

        protected override string Format(int value)
        {
            // Adding range before the modulo moves negatives into range: -1 with 4 digits becomes
            // 65535, written 'FFFF'.
            return ((value + range) % range).ToString("X" + NumberOfCharacters, CultureInfo.InvariantCulture);
        }

        protected override int Parse(string text)
        {
            long value = long.Parse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            // Signed values at or above half the range fold back: 'FFFF' gives 65535 - 65536 = -1.
            // Unsigned, it stays 65535.
            return (int)(isSigned && value >= range / 2 ? value - range : value);
        }
    }

    /// <summary>
    /// A number kept at a resolution: the value divided by the resolution, as a whole number.
    /// </summary>
    public class DoubleEncoder : FixedWidthEncoder<double>
    {
        private readonly double resolution;

        public DoubleEncoder(int numberOfCharacters, double resolution)
            : base(numberOfCharacters)
        {
            this.resolution = resolution;
        }

        protected override string Format(double value)
        {
            // Math.Round sends halves to the even neighbour. With resolution 0.5, 2.3 becomes 5
            // and decodes as 2.5, while 2.25 gives 4.5, which is written as 4.
            return Math.Round(value / resolution).ToString(CultureInfo.InvariantCulture);
        }

        protected override double Parse(string text)
        {
            return int.Parse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture) * resolution;
        }
    }

    public class StringEncoder : FixedWidthEncoder<string>
    {
        public StringEncoder(int numberOfCharacters)
            : base(numberOfCharacters)
        {
        }

        protected override string Format(string value)
        {
            return value ?? string.Empty;
        }

        protected override string Parse(string text)
        {
            // Only the leading padding is removed, so any leading spaces of the original value are
            // lost while trailing ones stay.
            return text.TrimStart();
        }
    }

    public class CharEncoder : FixedWidthEncoder<char>
    {
        public static readonly CharEncoder Instance = new CharEncoder();

        private CharEncoder()
            : base(1)
        {
        }

        protected override string Format(char value)
        {
            return value.ToString();
        }

        protected override char Parse(string text)
        {
            return text[0];
        }
    }

    public sealed class OnOffEncoder : OneCharEncoder<OnOff>
    {
        public static readonly OnOffEncoder Instance = new OnOffEncoder();

        private OnOffEncoder()
        {
            // Any character other than '0' or '1' decodes as default(OnOff).
            Add('0', OnOff.Off);
            Add('1', OnOff.On);
        }
    }
}
