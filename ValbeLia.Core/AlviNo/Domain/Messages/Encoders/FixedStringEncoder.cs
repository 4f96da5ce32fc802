using System;
using System.Collections.Generic;
using System.Linq;

namespace ValbeLia.AlviNo.Domain.Messages.Encoders
{
    /// <summary>
    /// Maps each value of a set to a fixed-width code. A null value may have a code too; a code
    /// that is not in the set decodes as the type's default.
    /// </summary>
    public class FixedStringEncoder<T> : FixedWidthEncoder<T>
    {
        private readonly List<KeyValuePair<string, T>> codes = new List<KeyValuePair<string, T>>();

        protected FixedStringEncoder(int numberOfCharacters)
            : base(numberOfCharacters)
        {
        }

        /// <summary>
        /// The mapped values, in the order they were added.
        /// </summary>
        public IEnumerable<T> DomainValues
        {
            get { return codes.Select(code => code.Value); }
        }

        protected void Add(string key, T value)
        {
            codes.Add(new KeyValuePair<string, T>(key, value));
        }

        protected override string Format(T value)
        {
            foreach (var code in codes)
            {
                if (Equals(code.Value, value))
                {
                    return code.Key;
                }
            }
            throw new ArgumentException(string.Format("{0} has no code.", value));
        }

        protected override T Parse(string text)
        {
            foreach (var code in codes)
            {
                if (code.Key == text)
                {
                    return code.Value;
                }
            }
            return default(T);
        }
    }

    public class OneCharEncoder<T> : FixedStringEncoder<T>
    {
        protected OneCharEncoder()
            : base(1)
        {
        }

        protected void Add(char key, T value)
        {
            Add(key.ToString(), value);
        }
    }
}
