/*
 * Gives IXTADOR-61 output messages a FieldFactory whose encoder lookup combines two encoder
 * factories into one.
 */
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Framework.Exceptions;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output.Encoders;
using ValbeLia.AlviNo.Domain.Messages;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output
{
    public class Ixtador61OutputFieldFactory : FieldFactory
    {
        public Ixtador61OutputFieldFactory()
            : base(OutputFieldEncoders)
        {
        }

        /// <summary>
        /// One lookup object is shared by every factory instance; EncoderFactory keeps only static
        /// state, so nothing differs between messages.
        /// </summary>
        private static readonly IEncoderFactory OutputFieldEncoders = new EncoderFactory();

        private class EncoderFactory : IEncoderFactory
        {
            /// <summary>
            /// If neither factory knows the type, null is returned.
            /// </summary>
            public IEncoder<TType> CreateEncoder<TType>()
            {
                // The IXTADOR-61 output-specific encoders take precedence. The shared IXTADOR-61 factory
                // is asked only when the specific factory returns null for the requested type.
                return SpecificEncoderFactory.CreateEncoder<TType>() ?? GeneralEncoderFactory.CreateEncoder<TType>();
            }

            private static readonly IEncoderFactory SpecificEncoderFactory =
                Ixtador61OutputEncoderFactory.Instance;

            private static readonly IEncoderFactory GeneralEncoderFactory =
                Messages.Encoders.Ixtador61EncoderFactory.Instance;
        }
    }
}
