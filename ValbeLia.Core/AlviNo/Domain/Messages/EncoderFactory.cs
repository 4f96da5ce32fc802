using System;
using System.Collections.Generic;
using ValbeLia.IxtadorCore.Domain.Communication;

namespace ValbeLia.AlviNo.Domain.Messages
{
    /// <summary>
    /// Gives the encoder added for a type, or null for a type with none.
    /// </summary>
    public class EncoderFactory : IEncoderFactory
    {
        private readonly Dictionary<Type, object> encoders = new Dictionary<Type, object>();

        protected void Add<T>(IEncoder<T> encoder)
        {
            encoders[typeof(T)] = encoder;
        }

        public IEncoder<TType> CreateEncoder<TType>()
        {
            object encoder;
            return encoders.TryGetValue(typeof(TType), out encoder) ? (IEncoder<TType>)encoder : null;
        }
    }
}
