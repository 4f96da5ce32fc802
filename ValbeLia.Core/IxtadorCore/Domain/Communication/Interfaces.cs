using System.IO;

namespace ValbeLia.IxtadorCore.Domain.Communication
{
    /// <summary>
    /// A message exchanged with an instrument.
    /// </summary>
    public interface IMessage
    {
    }

    public interface IEncodable
    {
        void Encode(TextWriter textWriter);
    }

    /// <summary>
    /// Reads back what the matching Encode wrote.
    /// </summary>
    public interface IDecodable
    {
        void Decode(TextReader textReader);
    }

    /// <summary>
    /// Writes and reads values of T as a fixed number of characters.
    /// </summary>
    public interface IEncoder<T>
    {
        int NumberOfCharacters { get; }
        void Encode(TextWriter textWriter, T value);
        T Decode(TextReader textReader);
    }

    public interface IEncoderFactory
    {
        /// <summary>
        /// The encoder for TType, or null when there is none.
        /// </summary>
        IEncoder<TType> CreateEncoder<TType>();
    }
}
