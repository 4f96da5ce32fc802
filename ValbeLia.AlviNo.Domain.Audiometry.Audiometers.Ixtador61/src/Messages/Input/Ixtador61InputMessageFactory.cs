/*
 * Singleton input factory that supplies the hooks used by DecodeMessage: how the record type is
 * read, which constructor handles each type, and what to build for unknown types. Server calls
 * DecodeMessage for each received frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.AlviNo.Domain.Messages;
using ValbeLia.AlviNo.Domain.Messages.Encoders;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Input
{
    public class Ixtador61InputMessageFactory : MessageFactory<int, IMessage>
    {
        private class SingletonHelper
        {
            static SingletonHelper()
            { }
            internal static readonly Ixtador61InputMessageFactory instance = new Ixtador61InputMessageFactory();
        }

        /// <summary>
        /// Maps a record type to a constructor that reads the rest of the message from the reader.
        /// </summary>
        private readonly Dictionary<int, Func<StreamReader, IMessage>> messageFactories =
            new Dictionary<int, Func<StreamReader, IMessage>>();

        private Ixtador61InputMessageFactory()
        {
            // Only record type 5 is registered.
            messageFactories.Add(PushbuttonCodeMessage.RecordTypeValue, stream => new PushbuttonCodeMessage(stream));
        }

        public static Ixtador61InputMessageFactory Instance
        {
            get { return SingletonHelper.instance; }
        }

        /// <summary>
        /// The record type is read by an IntEncoder constructed with 1.
        /// </summary>
        private static readonly IntEncoder Encoder = new IntEncoder(1);
        protected override int DecodeMessageType(StreamReader streamReader)
        {
            return Encoder.Decode(streamReader);
        }

        protected override Dictionary<int, Func<StreamReader, IMessage>> MessageFactories
        {
            get { return messageFactories; }
        }

        /// <summary>
        /// Types missing from the map become an UnknownMessage that carries the raw encoded text.
        /// </summary>
        protected override IMessage CreateUnknownMessage(string encodedMessage)
        {
            return new UnknownMessage(encodedMessage);
        }
    }
}
