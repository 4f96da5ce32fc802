/*
 * A closed set of test and masking signals built on Enumeration, each identified by its moniker.
 */
using ValbeLia.IxtadorCore.Framework;

namespace ValbeLia.IxtadorAudiometry.Domain.Model
{
    /// <summary>
    /// A test or masking signal; null stands for none.
    /// </summary>
    public sealed class Stimulus : Enumeration<Stimulus>
    {
        public static readonly Stimulus
            Tone = new Stimulus("Tone"),
            NarrowbandNoise = new Stimulus("NarrowbandNoise"),
            WhiteNoise = new Stimulus("WhiteNoise"),
            SpeechNoise = new Stimulus("SpeechNoise"),
            Mic = new Stimulus("Mic"),
            ExtA = new Stimulus("ExtA"),
            ExtB = new Stimulus("ExtB");

        /// <summary>
        /// Because the constructor is private, the seven static fields are the only instances of
        /// the set.
        /// </summary>
        private Stimulus(string moniker)
            : base(moniker)
        {
        }
    }
}
