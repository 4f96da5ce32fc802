/*
 * Lazily created singleton encoder factory that registers only the on/off encoder. Fields built on
 * it by this driver's messages use the encoders it holds.
 */
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.AlviNo.Domain.Messages.Encoders;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Encoders
{
    public class Ixtador61EncoderFactory : ValbeLia.AlviNo.Domain.Messages.EncoderFactory
    {
        private class SingletonHelper
        {
            /// <summary>
            /// The empty static constructor makes the nested instance get created on first access
            /// to Instance rather than earlier.
            /// </summary>
            static SingletonHelper()
            { }
            internal static readonly Ixtador61EncoderFactory instance = new Ixtador61EncoderFactory();
        }

        private Ixtador61EncoderFactory()
        {
            Add(OnOffEncoder.Instance);
        }

        public static Ixtador61EncoderFactory Instance { get { return SingletonHelper.instance; } }
    }
}
