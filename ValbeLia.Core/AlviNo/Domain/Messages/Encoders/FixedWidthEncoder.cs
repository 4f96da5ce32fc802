using System;
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;

namespace ValbeLia.AlviNo.Domain.Messages.Encoders
{
    /// <summary>
    /// Writes each value as text right-aligned in a fixed number of characters, padded with
    /// spaces, and reads it back from exactly that many characters.
    /// </summary>
    public abstract class FixedWidthEncoder<T> : IEncoder<T>
    {
        protected FixedWidthEncoder(int numberOfCharacters)
        {
            NumberOfCharacters = numberOfCharacters;
        }

        public int NumberOfCharacters { get; private set; }

        public virtual void Encode(TextWriter textWriter, T value)
        {
            textWriter.Write(Format(value).PadLeft(NumberOfCharacters));
        }

        public virtual T Decode(TextReader textReader)
        {
            return Parse(ReadKey(textReader));
        }

        /// <summary>
        /// Reads the value's characters; throws EndOfStreamException when fewer are left.
        /// </summary>
        protected virtual string ReadKey(TextReader reader)
        {
            var characters = new char[NumberOfCharacters];
            if (reader.ReadBlock(characters, 0, characters.Length) != characters.Length)
            {
                throw new EndOfStreamException();
            }
            return new string(characters);
        }

        protected abstract string Format(T value);

        protected abstract T Parse(string text);
    }
}
