/*
 * Builds one outgoing message of record type 5 as a fixed sequence of typed fields, each with an
 * encoder or width, a constraint and a default, and writes it as text. The static region pairs
 * each one-character encoder with a default and a MustEqualOneOf constraint. Both are taken from
 * that encoder's DomainValues, so each default is a value its constraint accepts. The constructor
 * registers every field through one Ixtador61OutputFieldFactory, the properties read and write
 * those fields, and Encode writes the base record part and then hands the fields to that factory.
 */
using System;
using System.IO;
using System.Linq;

using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.IxtadorCore.Framework;
using ValbeLia.IxtadorCore.Framework.Constraints;
using ValbeLia.IxtadorCore.Util;

using ValbeLia.IxtadorAudiometry.Domain.Model;

using ValbeLia.AlviNo.Domain.Messages;
using ValbeLia.AlviNo.Domain.Messages.Encoders;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output
{
    /// <summary>
    /// The properties expose domain values such as Decibel and ChannelAssignments, while the
    /// character codes that stand for them live only in the nested encoder tables.
    /// </summary>
    public class ShortDataMessage : Message
    {
        #region Constant Message Elements

        /// <summary>
        /// These filler values have no property, so the fields built from them keep them; the
        /// MustEqual constraints below allow no other text.
        /// </summary>
        private const string Zero0FixedValue = "0";
        private const string Zero00FixedValue = "00";
        /// <summary>
        /// Passed to the base constructor as this message's record type.
        /// </summary>
        private const int RecordTypeValue = 5;

        /// <summary>
        /// Static initializers run in textual order, but each encoder's Instance lives in its own
        /// nested class and is created on first access, so every encoder exists before its
        /// DomainValues is read here.
        /// </summary>
        private static readonly Decibel SisiDefaultValue = SisiEncoder.Instance.DomainValues.First();
        /// <summary>
        /// Limits the field to the values the encoder has a character for, so a value without a
        /// code is rejected by the constraint rather than reaching Encode.
        /// </summary>
        private static readonly IConstraint<Decibel> SisiConstraint = new MustEqualOneOf<Decibel>( SisiEncoder.Instance.DomainValues );
        private static readonly TestType TestTypeDefaultValue = TestTypeEncoder.Instance.DomainValues.First();
        private static readonly IConstraint<TestType> TestTypeConstraint = new MustEqualOneOf<TestType>( TestTypeEncoder.Instance.DomainValues );
        private static readonly Stimulus StimulusDefaultValue = StimulusEncoder.Instance.DomainValues.First();
        private static readonly IConstraint<Stimulus> StimulusConstraint = new MustEqualOneOf<Stimulus>( StimulusEncoder.Instance.DomainValues );
        private static readonly Timing TimingDefaultValue = TimingEncoder.Instance.DomainValues.First();
        private static readonly IConstraint<Timing> TimingConstraint = new MustEqualOneOf<Timing>( TimingEncoder.Instance.DomainValues );
        private static readonly ChannelAssignments<Transducer> TransducerAssignmentDefaultValue = TransducerAssignmentEncoder.Instance.DomainValues.First();
        private static readonly IConstraint<ChannelAssignments<Transducer>> TransducerAssignmentConstraint = new MustEqualOneOf<ChannelAssignments<Transducer>>( TransducerAssignmentEncoder.Instance.DomainValues );
        private static readonly ChannelAssignments<Routing> OutputRoutingAssignmentDefaultValue = OutputRoutingAssignmentEncoder.Instance.DomainValues.First();
        private static readonly IConstraint<ChannelAssignments<Routing>> OutputRoutingAssignmentConstraint = new MustEqualOneOf<ChannelAssignments<Routing>>( OutputRoutingAssignmentEncoder.Instance.DomainValues );
        private static readonly SubjectResponse SubjectResponseDefaultValue = SubjectResponseEncoder.Instance.DomainValues.First();
        private static readonly IConstraint<SubjectResponse> SubjectResponseConstraint = new MustEqualOneOf<SubjectResponse>( SubjectResponseEncoder.Instance.DomainValues );
        private static readonly Decibel HearingLevelStepSizeDefaultValue = StepSizeEncoder.Instance.DomainValues.First();
        private static readonly IConstraint<Decibel> HearingLevelStepSizeConstraint = new MustEqualOneOf<Decibel>( StepSizeEncoder.Instance.DomainValues );
        /// <summary>
        /// Used with fixed text of matching length: one character for "0" and two for "00",
        /// matching the 1 and 2 passed with them in the constructor.
        /// </summary>
        private static readonly IConstraint<string> Zero0Constraint = new MustEqual<string>( Zero0FixedValue );
        private static readonly IConstraint<string> Zero00Constraint = new MustEqual<string>( Zero00FixedValue );

        #endregion

        #region Field Members

        /// <summary>
        /// All fields are readonly and are filled by the factory through ref or out in the
        /// constructor, which C# allows for readonly fields only inside a constructor.
        /// </summary>
        private readonly Field<TestType> testTypeField;
        private readonly Field<Stimulus> channel1StimulusField;
        private readonly Field<string> zero0Field;
        private readonly Field<Decibel> sisiField;
        private readonly Field<Timing> timingField;
        private readonly Field<string> zero1Field;
        private readonly Field<Stimulus> channel2StimulusField;
        private readonly Field<ChannelAssignments<Transducer>> transducerTypeField;
        private readonly Field<ChannelAssignments<Routing>> outputRoutingField;
        private readonly Field<SubjectResponse> subjectResponseField;
        private readonly Field<OnOff> fmField;
        private readonly Field<OnOff> interlockField;
        private readonly Field<OnOff> trackingField;
        private readonly Field<string> zero2Field;
        private readonly Field<Decibel> hearingLevelStepSizeField;
        private readonly Field<double> channel1HearingLevelField;
        private readonly Field<OnOff> channel1InterruptField;
        private readonly Field<double> channel2HearingLevelField;
        private readonly Field<OnOff> channel2InterruptField;
        private readonly Field<int> frequencyDisplayField;
        private readonly Field<int> timerValueField;
        private readonly Field<int> scorerNumberCorrectField;
        private readonly Field<int> scorerTotalField;
        /// <summary>
        /// Owns every field created below; Encode writes through this same instance, so a field not
        /// created through it would not be written by Encode.
        /// </summary>
        private readonly Ixtador61OutputFieldFactory fieldFactory;

        #endregion

        #region Construction

        /// <summary>
        /// The base receives record type 5 before any field exists.
        /// </summary>
        public ShortDataMessage() : base( RecordTypeValue )
        {
            fieldFactory = new Ixtador61OutputFieldFactory();

            // Encoder-backed fields are given the encoder, its constraint and its default; the
            // default is the first entry of DomainValues, so a new message starts with values its
            // constraints accept.
            fieldFactory.Create<TestType>( ref testTypeField, TestTypeEncoder.Instance, TestTypeConstraint, TestTypeDefaultValue );
            fieldFactory.Create<Stimulus>( ref channel1StimulusField, StimulusEncoder.Instance, StimulusConstraint, StimulusDefaultValue );
            // Fixed fields pass a width, the fixed text and a MustEqual constraint; zero1Field and
            // zero2Field use the two-character form.
            fieldFactory.Create( ref zero0Field, 1, Zero0FixedValue, Zero0Constraint );
            fieldFactory.Create<Decibel>( ref sisiField, SisiEncoder.Instance, SisiConstraint, SisiDefaultValue );
            fieldFactory.Create<Timing>( ref timingField, TimingEncoder.Instance, TimingConstraint, TimingDefaultValue );
            fieldFactory.Create( ref zero1Field, 2, Zero00FixedValue, Zero00Constraint );
            fieldFactory.Create<Stimulus>( ref channel2StimulusField, StimulusEncoder.Instance, StimulusConstraint, StimulusDefaultValue );
            fieldFactory.Create<ChannelAssignments<Transducer>>( ref transducerTypeField, TransducerAssignmentEncoder.Instance, TransducerAssignmentConstraint, TransducerAssignmentDefaultValue );
            fieldFactory.Create<ChannelAssignments<Routing>>( ref outputRoutingField, OutputRoutingAssignmentEncoder.Instance, OutputRoutingAssignmentConstraint, OutputRoutingAssignmentDefaultValue );
            fieldFactory.Create<SubjectResponse>( ref subjectResponseField, SubjectResponseEncoder.Instance, SubjectResponseConstraint, SubjectResponseDefaultValue );
            // Switch fields use the out form with OnOff.Off as their starting value.
            fieldFactory.Create<OnOff>( out fmField, true, OnOff.Off );
            fieldFactory.Create<OnOff>( out interlockField, true, OnOff.Off );
            fieldFactory.Create<OnOff>( out trackingField, true, OnOff.Off );
            fieldFactory.Create( ref zero2Field, 2, Zero00FixedValue, Zero00Constraint );
            fieldFactory.Create<Decibel>( ref hearingLevelStepSizeField, StepSizeEncoder.Instance, HearingLevelStepSizeConstraint, HearingLevelStepSizeDefaultValue );
            // Numeric hearing levels are stored as double; the arguments after the width are -20,
            // 100 and .1, shared by both channels.
            fieldFactory.Create( ref channel1HearingLevelField, 4, -20, 100, .1 );
            fieldFactory.Create<OnOff>( out channel1InterruptField, true, OnOff.Off );
            fieldFactory.Create( ref channel2HearingLevelField, 4, -20, 100, .1 );
            fieldFactory.Create<OnOff>( out channel2InterruptField, true, OnOff.Off );
            // Integer fields pass a width and then bounds; 20000 and 12000 each take five digits,
            // and 100 takes three for the scorer fields.
            fieldFactory.Create( out frequencyDisplayField, 5, 125, 20000 );
            fieldFactory.Create( out timerValueField, 5, 0, 12000 );
            fieldFactory.Create( out scorerNumberCorrectField, 3, 0, 100 );
            fieldFactory.Create( out scorerTotalField, 3, 0, 100 );
        }

        #endregion

        #region Domain Model Constructs

        /// <summary>
        /// Each property forwards straight to its field's Value, so any checking on assignment
        /// happens in Field and its constraint, not here.
        /// </summary>
        public Stimulus Channel1Stimulus
        {
            get { return channel1StimulusField.Value; }
            set { channel1StimulusField.Value = value; }
        }
        public Decibel Sisi
        {
            get { return sisiField.Value; }
            set { sisiField.Value = value; }
        }
        public Timing Timing
        {
            get { return timingField.Value; }
            set { timingField.Value = value; }
        }
        public Stimulus Channel2Stimulus
        {
            get { return channel2StimulusField.Value; }
            set { channel2StimulusField.Value = value; }
        }
        /// <summary>
        /// A setter needs a pair equal to one of the sixteen transducer entries; for example, new
        /// ChannelAssignments&lt;Transducer&gt;(Speaker, Phone) equals the entry for '3' because
        /// ChannelAssignments compares by value.
        /// </summary>
        public ChannelAssignments<Transducer> TransducerType
        {
            get { return transducerTypeField.Value; }
            set { transducerTypeField.Value = value; }
        }
        public ChannelAssignments<Routing> OutputRouting
        {
            get { return outputRoutingField.Value; }
            set { outputRoutingField.Value = value; }
        }
        public SubjectResponse SubjectResponse
        {
            get { return subjectResponseField.Value; }
            set { subjectResponseField.Value = value; }
        }
        public OnOff Fm
        {
            get { return fmField.Value; }
            set { fmField.Value = value; }
        }
        public OnOff Interlock
        {
            get { return interlockField.Value; }
            set { interlockField.Value = value; }
        }
        public OnOff Tracking
        {
            get { return trackingField.Value; }
            set { trackingField.Value = value; }
        }
        public Decibel HearingLevelStepSize
        {
            get { return hearingLevelStepSizeField.Value; }
            set { hearingLevelStepSizeField.Value = value; }
        }
        /// <summary>
        /// The field holds a plain double, so the getter wraps it in a new Decibel on every read;
        /// two reads give separate objects.
        /// </summary>
        public Decibel Channel1HearingLevel
        {
            get { return new Decibel( channel1HearingLevelField.Value ); }
            // Assigning a Decibel to a Field<double> needs a conversion from Decibel to double,
            // and the new Decibel built from value is what gets converted.
            set { channel1HearingLevelField.Value = new Decibel( value ); }
        }
        public OnOff Channel1Interrupt
        {
            get { return channel1InterruptField.Value; }
            set { channel1InterruptField.Value = value; }
        }
        public Decibel Channel2HearingLevel
        {
            get { return new Decibel( channel2HearingLevelField.Value ); }
            set { channel2HearingLevelField.Value = new Decibel( value ); }
        }
        public OnOff Channel2Interrupt
        {
            get { return channel2InterruptField.Value; }
            set { channel2InterruptField.Value = value; }
        }
        public int FrequencyDisplay
        {
            get { return frequencyDisplayField.Value; }
            set { frequencyDisplayField.Value = value; }
        }
        public int TimerValue
        {
            get { return timerValueField.Value; }
            set { timerValueField.Value = value; }
        }
        public int ScorerNumberCorrect
        {
            get { return scorerNumberCorrectField.Value; }
            set { scorerNumberCorrectField.Value = value; }
        }
        public int ScorerTotal
        {
            get { return scorerTotalField.Value; }
            set { scorerTotalField.Value = value; }
        }

        #endregion

        /// <summary>
        /// The base part is written first, then the factory writes the fields, so the record header
        /// comes before the field data.
        /// </summary>
        public override void Encode( TextWriter textWriter )
        {
            base.Encode( textWriter );

            fieldFactory.Encode( textWriter );
        }

        /// <summary>
        /// An immutable pair of per-channel values used as a single encoder value, so one character
        /// can stand for a combination of two channel settings.
        /// </summary>
        public sealed class ChannelAssignments<TValue> : IEquatable<ChannelAssignments<TValue>>
        {
            public ChannelAssignments( TValue channel1, TValue channel2 )
            {
                Channel1 = channel1;
                Channel2 = channel2;
            }

            public TValue Channel1 { get; private set; }
            public TValue Channel2 { get; private set; }

            public override bool Equals( object obj )
            {
                // Any object that is not a ChannelAssignments<TValue> becomes null through the as
                // cast, and the typed Equals returns false for null.
                return Equals( obj as ChannelAssignments<TValue> );
            }
            /// <summary>
            /// Built from the same two channels Equals compares, so equal pairs give equal hash
            /// codes.
            /// </summary>
            public override int GetHashCode()
            {
                return ObjectUtil.CalculateHashCode( Channel1, Channel2 );
            }
            /// <summary>
            /// Equality by value is what lets a newly built pair match a table entry built
            /// separately with the same two channels.
            /// </summary>
            public bool Equals( ChannelAssignments<TValue> other )
            {
                // The two-argument Equals here is object.Equals, which handles null channel values
                // without throwing.
                return other != null &&
                       Equals( other.Channel1, Channel1 ) &&
                       Equals( other.Channel2, Channel2 );
            }
        }

        #region Encoders

        /// <summary>
        /// Each encoder is a singleton: a private constructor fills the character table once and
        /// Instance is its only object.
        /// </summary>
        public sealed class SisiEncoder : OneCharEncoder<Decibel>
        {
            private SisiEncoder()
            {
                // The '0' code carries a null Decibel, so null is a valid Sisi value.
                Add( '0', null );
                Add( '2', new Decibel( 1 ) );
                Add( '3', new Decibel( 2 ) );
                Add( '5', new Decibel( 5 ) );
            }

            public static readonly SisiEncoder Instance = new SisiEncoder();
        }
        /// <summary>
        /// testTypeField is created with this encoder and its default, yet no property sets it, so
        /// its value comes from the default.
        /// </summary>
        public sealed class TestTypeEncoder : OneCharEncoder<TestType>
        {
            private TestTypeEncoder()
            {
                Add( '0', TestType.PureToneLowFrequency );
                Add( '1', TestType.Speech );
                Add( '2', TestType.Sisi );
                Add( '3', TestType.Alternate );
            }

            public static readonly TestTypeEncoder Instance = new TestTypeEncoder();
        }
        /// <summary>
        /// Both channel stimulus fields share this one table of seven codes, '1' through '7'.
        /// </summary>
        public sealed class StimulusEncoder : OneCharEncoder<Stimulus>
        {
            public StimulusEncoder()
            {
                Add( '1', Stimulus.Tone );
                Add( '2', Stimulus.NarrowbandNoise );
                Add( '3', Stimulus.WhiteNoise );
                Add( '4', Stimulus.SpeechNoise );
                Add( '5', Stimulus.Mic );
                Add( '6', Stimulus.ExtA );
                Add( '7', Stimulus.ExtB );
            }

            public static readonly StimulusEncoder Instance = new StimulusEncoder();
        }
        /// <summary>
        /// Only two codes, '0' and '2', are defined, so Timing accepts only Steady and Pulsed.
        /// </summary>
        public sealed class TimingEncoder : OneCharEncoder<Timing>
        {
            private TimingEncoder()
            {
                Add( '0', Timing.Steady );
                Add( '2', Timing.Pulsed );
            }

            public static readonly TimingEncoder Instance = new TimingEncoder();
        }
        /// <summary>
        /// Sixteen entries, codes '1' to '9' then 'A' to 'G', cover every ordered pair of Bone,
        /// Speaker, Phone and Insert for channel 1 and channel 2.
        /// </summary>
        public sealed class TransducerAssignmentEncoder : OneCharEncoder<ChannelAssignments<Transducer>>
        {
            private TransducerAssignmentEncoder()
            {
                // The first argument is channel 1 and the second channel 2, so '4' (Bone, Phone)
                // and 'A' (Phone, Bone) are different settings.
                Add( '1', new ChannelAssignments<Transducer>( Transducer.Bone, Transducer.Bone ) );
                Add( '2', new ChannelAssignments<Transducer>( Transducer.Speaker, Transducer.Speaker ) );
                Add( '3', new ChannelAssignments<Transducer>( Transducer.Speaker, Transducer.Phone ) );
                Add( '4', new ChannelAssignments<Transducer>( Transducer.Bone, Transducer.Phone ) );
                Add( '5', new ChannelAssignments<Transducer>( Transducer.Phone, Transducer.Phone ) );
                Add( '6', new ChannelAssignments<Transducer>( Transducer.Bone, Transducer.Speaker ) );
                Add( '7', new ChannelAssignments<Transducer>( Transducer.Bone, Transducer.Insert ) );
                Add( '8', new ChannelAssignments<Transducer>( Transducer.Speaker, Transducer.Bone ) );
                Add( '9', new ChannelAssignments<Transducer>( Transducer.Speaker, Transducer.Insert ) );
                Add( 'A', new ChannelAssignments<Transducer>( Transducer.Phone, Transducer.Bone ) );
                Add( 'B', new ChannelAssignments<Transducer>( Transducer.Phone, Transducer.Speaker ) );
                Add( 'C', new ChannelAssignments<Transducer>( Transducer.Phone, Transducer.Insert ) );
                Add( 'D', new ChannelAssignments<Transducer>( Transducer.Insert, Transducer.Bone ) );
                Add( 'E', new ChannelAssignments<Transducer>( Transducer.Insert, Transducer.Speaker ) );
                Add( 'F', new ChannelAssignments<Transducer>( Transducer.Insert, Transducer.Phone ) );
                Add( 'G', new ChannelAssignments<Transducer>( Transducer.Insert, Transducer.Insert ) );
            }

            public static readonly TransducerAssignmentEncoder Instance = new TransducerAssignmentEncoder();
        }
        /// <summary>
        /// Fourteen routing pairs, codes '0' to '9' and 'A' to 'D', each giving where channel 1 and
        /// channel 2 are sent.
        /// </summary>
        public sealed class OutputRoutingAssignmentEncoder : OneCharEncoder<ChannelAssignments<Routing>>
        {
            private OutputRoutingAssignmentEncoder()
            {
                // Codes 'A' to 'D' are the pairs in which one channel is routed to None and the
                // other to a single side.
                Add( '0', new ChannelAssignments<Routing>( Routing.None, Routing.None ) );
                Add( '1', new ChannelAssignments<Routing>( Routing.Left, Routing.Right ) );
                Add( '2', new ChannelAssignments<Routing>( Routing.Right, Routing.Left ) );
                Add( '3', new ChannelAssignments<Routing>( Routing.Left, Routing.Left ) );
                Add( '4', new ChannelAssignments<Routing>( Routing.Right, Routing.Right ) );
                Add( '5', new ChannelAssignments<Routing>( Routing.BothLeftAndRight, Routing.BothLeftAndRight ) );
                Add( '6', new ChannelAssignments<Routing>( Routing.Left, Routing.BothLeftAndRight ) );
                Add( '7', new ChannelAssignments<Routing>( Routing.Right, Routing.BothLeftAndRight ) );
                Add( '8', new ChannelAssignments<Routing>( Routing.BothLeftAndRight, Routing.Left ) );
                Add( '9', new ChannelAssignments<Routing>( Routing.BothLeftAndRight, Routing.Right ) );
                Add( 'A', new ChannelAssignments<Routing>( Routing.None, Routing.Left ) );
                Add( 'B', new ChannelAssignments<Routing>( Routing.None, Routing.Right ) );
                Add( 'C', new ChannelAssignments<Routing>( Routing.Left, Routing.None ) );
                Add( 'D', new ChannelAssignments<Routing>( Routing.Right, Routing.None ) );
            }

            public static readonly OutputRoutingAssignmentEncoder Instance = new OutputRoutingAssignmentEncoder();
        }
        /// <summary>
        /// Two codes map the subject response to Released or Pressed.
        /// </summary>
        public sealed class SubjectResponseEncoder : OneCharEncoder<SubjectResponse>
        {
            private SubjectResponseEncoder()
            {
                Add( '0', SubjectResponse.Released );
                Add( '1', SubjectResponse.Pressed );
            }

            public static readonly SubjectResponseEncoder Instance = new SubjectResponseEncoder();
        }
        /// <summary>
        /// Codes are not in value order: '1' is 1 dB, '4' is 2 dB and '3' is 5 dB, so a value's
        /// code has to be looked up in this table.
        /// </summary>
        private class StepSizeEncoder : OneCharEncoder<Decibel>
        {
            private StepSizeEncoder()
            {
                Add( '1', new Decibel( 1 ) );
                Add( '4', new Decibel( 2 ) );
                Add( '3', new Decibel( 5 ) );
            }

            public static readonly StepSizeEncoder Instance = new StepSizeEncoder();
        }

        #endregion
    }
}
