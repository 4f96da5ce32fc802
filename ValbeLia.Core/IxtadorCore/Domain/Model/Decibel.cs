using System.Globalization;
using ValbeLia.IxtadorCore.Domain.Exceptions;

namespace ValbeLia.IxtadorCore.Domain.Model
{
    /// <summary>
    /// A level in decibels. Two instances with the same level are equal.
    /// </summary>
    public class Decibel
    {
        public Decibel(double value)
        {
            Value = value;
        }

        public double Value { get; private set; }

        public static implicit operator double(Decibel decibel)
        {
            return decibel.Value;
        }

        /// <summary>
        /// Reads a level written with a '.' decimal point, e.g. "35" or "-10.5".
        /// </summary>
        public static Decibel Convert(string text)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new DomainValueFormatException("decibel", text);
            }
            return new Decibel(value);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Decibel;
            return other != null && other.Value.Equals(Value);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture) + " dB";
        }
    }
}
