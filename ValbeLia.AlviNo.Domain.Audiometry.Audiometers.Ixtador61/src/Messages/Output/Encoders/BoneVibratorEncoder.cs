/*
 * Maps each bone vibrator placement to two characters with a leading space: Forehead to " 0" and
 * Mastoid to " 1".
 */
using ValbeLia.IxtadorAudiometry.Domain.Model;
using ValbeLia.AlviNo.Domain.Messages.Encoders;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output.Encoders
{
    public sealed class BoneVibratorEncoder : FixedStringEncoder<BoneVibrator>
    {
        public static readonly BoneVibratorEncoder Instance = new BoneVibratorEncoder();
        private BoneVibratorEncoder()
            : base(2)
        {
            Add(" 0", BoneVibrator.Forehead);
            Add(" 1", BoneVibrator.Mastoid);
        }
    }
}
