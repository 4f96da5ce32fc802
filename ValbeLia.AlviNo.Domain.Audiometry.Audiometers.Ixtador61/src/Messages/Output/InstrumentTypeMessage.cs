/*
 * Builds the record-type-7 message, which reports the instrument type code "04" and the software
 * revision "3.10" in fields of 2 and 5 characters.
 */
using ValbeLia.AlviNo.Domain.Messages;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output
{
    public class InstrumentTypeMessage : Message
    {
        public InstrumentTypeMessage()
            : base(recordType)
        {
            fieldFactory = new Ixtador61OutputFieldFactory();
            fieldFactory.Create(out instrumentTypeField,
                2,
                "04");
            fieldFactory.Create(out softwareRevisionField,
                5,
                SoftwareRevision);
        }

        private const int recordType = 7;

        private readonly Ixtador61OutputFieldFactory fieldFactory;

        public static readonly string SoftwareRevision = "3.10";

        private readonly Field<string> instrumentTypeField;
        private readonly Field<string> softwareRevisionField;

        /// <summary>
        /// The base record part is written first, then the fields this message's factory created in
        /// the constructor.
        /// </summary>
        public override void Encode(System.IO.TextWriter textWriter)
        {
            base.Encode(textWriter);
            fieldFactory.Encode(textWriter);
        }
    }
}
