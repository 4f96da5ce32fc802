/*
 * Abstract base for this driver's messages that owns the record-type field. A sending constructor
 * sets the type, and a reading constructor decodes it from the text. Subclasses add their own
 * fields and encode them after calling the base Encode, so the record type comes first.
 */
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Util;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Encoders;
using ValbeLia.AlviNo.Domain.Messages;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages
{
    public abstract class Message : IMessage, IEncodable
    {
        private readonly FieldFactory fieldFactory = new FieldFactory(Ixtador61EncoderFactory.Instance);
        
        private Field<int> recordTypeField;

        protected Message(int recordType)
        {
            CtorHelper(recordType);
        }

        protected Message(TextReader streamReader)
        {
            // The field is created with 0 and then overwritten by the decoded value.
            CtorHelper(0);
            fieldFactory.Decode(streamReader);
        }

        private void CtorHelper(int recordType)
        {
            fieldFactory.Create(out recordTypeField,
                1, 0, int.MaxValue, recordType);
        }

        public int RecordType { get { return recordTypeField.Value; } }

        public virtual void Encode(TextWriter textWriter)
        {
            fieldFactory.Encode(textWriter);
        }
    }
}
