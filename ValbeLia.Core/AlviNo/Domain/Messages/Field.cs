using System;
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Framework.Exceptions;

namespace ValbeLia.AlviNo.Domain.Messages
{
    /// <summary>
    /// One value of a message, written and read by its encoder. Setting a value that the field
    /// does not allow throws ConstraintViolationException; decoding sets what was read.
    /// </summary>
    public class Field<T> : IEncodable, IDecodable
    {
        private readonly IEncoder<T> encoder;
        private readonly Func<T, bool> isAllowed;
        private T value;

        internal Field(IEncoder<T> encoder, Func<T, bool> isAllowed, T defaultValue)
        {
            this.encoder = encoder;
            this.isAllowed = isAllowed;
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (isAllowed != null && !isAllowed(value))
                {
                    throw new ConstraintViolationException(string.Format("{0} is not allowed in this field.", value));
                }
                this.value = value;
            }
        }

        public void Encode(TextWriter textWriter)
        {
            encoder.Encode(textWriter, value);
        }

        public void Decode(TextReader textReader)
        {
            value = encoder.Decode(textReader);
        }
    }
}
