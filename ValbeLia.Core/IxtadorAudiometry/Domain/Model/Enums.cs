/*
 * Value sets for the audiometry model: ear, test type, tone timing, transducer, signal routing and
 * whether the subject's response is pressed or released.
 */
namespace ValbeLia.IxtadorAudiometry.Domain.Model
{
    public enum Ear
    {
        Left,
        Right,
    }

    public enum TestType
    {
        PureToneLowFrequency,
        Speech,
        Sisi,
        Alternate,
    }

    public enum Timing
    {
        Steady,
        Pulsed,
    }

    public enum Transducer
    {
        Bone,
        Speaker,
        Phone,
        Insert,
    }

    public enum Routing
    {
        None,
        Left,
        Right,
        BothLeftAndRight,
    }

    public enum SubjectResponse
    {
        Released,
        Pressed,
    }
}
