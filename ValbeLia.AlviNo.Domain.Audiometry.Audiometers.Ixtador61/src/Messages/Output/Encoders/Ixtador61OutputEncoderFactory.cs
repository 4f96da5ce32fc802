/*
 * Encoder factory for outgoing data, holding the measurement and bone vibrator encoders and
 * exposed through a lazily created Instance.
 */
using ValbeLia.IxtadorAudiometry.Domain.Model;
using ValbeLia.AlviNo.Domain.Messages;
using ValbeLia.AlviNo.Domain.Messages.Output;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output.Encoders
{
    public class Ixtador61OutputEncoderFactory : ValbeLia.AlviNo.Domain.Messages.EncoderFactory
    {
        private class SingletonHelper
        {
            /// <summary>
            /// The empty static constructor defers creating the instance until Instance is first
            /// read.
            /// </summary>
            static SingletonHelper()
            { }
            internal static readonly Ixtador61OutputEncoderFactory instance = new Ixtador61OutputEncoderFactory();
        }

        public Ixtador61OutputEncoderFactory()
        {
            Add(MeasurementEncoder.Instance);
            Add(BoneVibratorEncoder.Instance);
        }

        public static Ixtador61OutputEncoderFactory Instance
        {
            get { return SingletonHelper.instance; }
        }
    }
}
