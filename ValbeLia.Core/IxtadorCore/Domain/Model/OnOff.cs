/*
 * Two-valued switch state; Off is declared first, so it is 0.
 */
namespace ValbeLia.IxtadorCore.Domain.Model
{
    public enum OnOff
    {
        Off,
        On,
    }
}
