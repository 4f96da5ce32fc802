namespace ValbeLia.IxtadorCore.Domain.Model
{
    /// <summary>
    /// A frequency in whole hertz. Two instances with the same frequency are equal.
    /// </summary>
    public class Hertz
    {
        public Hertz(int value)
        {
            Value = value;
        }

        public int Value { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as Hertz;
            return other != null && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value + " Hz";
        }
    }
}
