using ValbeLia.IxtadorCore.Framework;

namespace ValbeLia.IxtadorAudiometry.Domain.Model
{
    /// <summary>
    /// Where a bone vibrator is calibrated to be worn. Forehead is the default.
    /// </summary>
    public sealed class BoneVibrator : Enumeration<BoneVibrator>
    {
        public static readonly BoneVibrator
            Forehead = new BoneVibrator("Forehead"),
            Mastoid = new BoneVibrator("Mastoid");

        private BoneVibrator(string moniker)
            : base(moniker)
        {
        }
    }
}
