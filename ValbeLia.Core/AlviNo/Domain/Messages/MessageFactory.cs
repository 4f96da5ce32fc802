using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ValbeLia.IxtadorCore.Domain.Communication;

namespace ValbeLia.AlviNo.Domain.Messages
{
    /// <summary>
    /// Decodes a message's text: reads its type, then has the factory registered for that type
    /// read the whole text again.
    /// </summary>
    public abstract class MessageFactory<TKey, TMessage>
    {
        /// <summary>
        /// An unknown message for a type with no factory, or null for text that cannot be decoded.
        /// </summary>
        public TMessage DecodeMessage(string encodedMessage)
        {
            try
            {
                Func<StreamReader, TMessage> messageFactory;
                if (!MessageFactories.TryGetValue(DecodeMessageType(CreateReader(encodedMessage)), out messageFactory))
                {
                    return CreateUnknownMessage(encodedMessage);
                }
                return messageFactory(CreateReader(encodedMessage));
            }
            catch (Exception)
            {
                return default(TMessage);
            }
        }

        protected abstract TKey DecodeMessageType(StreamReader streamReader);

        protected abstract Dictionary<TKey, Func<StreamReader, TMessage>> MessageFactories { get; }

        protected abstract TMessage CreateUnknownMessage(string encodedMessage);

        private static StreamReader CreateReader(string encodedMessage)
        {
            return new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(encodedMessage)), Encoding.ASCII);
        }
    }

    public class UnknownMessage : IMessage
    {
        public UnknownMessage(string encodedMessage)
        {
            EncodedMessage = encodedMessage;
        }

        public string EncodedMessage { get; private set; }
    }
}
