/*
 * Builds the record-type-9 message for one test result: an id, ear, frequency, the air, bone,
 * sound-field and speech measurements, the masked air, bone and speech measurements, the bone
 * vibrator type, the speech masking stimulus and the speech counts. The constructor creates each
 * field through an output field factory, and Encode has that factory write the fields after the
 * base record part. Nested encoders turn ear, frequency and stimulus values into one or two
 * characters. The constraints and defaults for those fields come from the same encoders, so those
 * fields are limited to values their encoders can write.
 */
using System.IO;
using System.Linq;
using ValbeLia.IxtadorAudiometry.Domain;
using ValbeLia.IxtadorAudiometry.Domain.Model;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.IxtadorCore.Framework;
using ValbeLia.IxtadorCore.Framework.Constraints;
using ValbeLia.AlviNo.Domain.Messages;
using ValbeLia.AlviNo.Domain.Messages.Encoders;
using ValbeLia.AlviNo.Domain.Messages.Output;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output
{
    public class MostRecentTestMessage : Message
    {
        public MostRecentTestMessage()
            : base(RecordTypeValue)
        {
            fieldFactory = new Ixtador61OutputFieldFactory();

            fieldFactory.Create(
                out idNumberField,
                4,
                0,
                9999,
                int.MinValue);

            // Ear gets its own encoder, constraint and the default Left. Frequency and speech
            // masking type below follow the same four-argument pattern.
            fieldFactory.Create(
                out earField,
                EarEncoder.Instance,
                EarFieldConstraint,
                Ear.Left);

            fieldFactory.Create(
                out frequencyField,
                FrequencyEncoder.Instance,
                FrequencyFieldConstraint,
                FrequencyDefaultValue);

            // Fields given no encoder take the factory chain's encoder for their type. The masked
            // measurement fields below pass MaskingInstance instead, so an absent masked value is
            // written as 32767 rather than -32768.
            fieldFactory.Create(
                out airConductionMeasurementField);

            fieldFactory.Create(
                out airConductionMaskingMeasurementField,
                Encoders.MeasurementEncoder.MaskingInstance);

            fieldFactory.Create(
                out boneConductionMeasurementField);

            fieldFactory.Create(
                out boneConductionMaskingMeasurementField,
                Encoders.MeasurementEncoder.MaskingInstance);

            fieldFactory.Create(
                out boneCalibrationTypeField,
                true,
                Enumeration<BoneVibrator>.DefaultValue);

            fieldFactory.Create(
                out soundFieldMeasurementField);

            fieldFactory.Create(
                out speechMeasurementField);

            fieldFactory.Create(
                out speechMaskingMeasurementField,
                Encoders.MeasurementEncoder.MaskingInstance);

            fieldFactory.Create(
                out speechMaskingTypeField,
                StimulusEncoder.Instance,
                SpeechMaskingTypeFieldConstraint,
                SpeechMaskingTypeDefaultValue);

            fieldFactory.Create(
                out speechNumberPresentedField,
                2,
                0,
                99,
                int.MinValue);

            fieldFactory.Create(
                out speechNumberCorrectField,
                2,
                0,
                99,
                int.MinValue);
        }

        /// <summary>
        /// FrequencyEncoder checks for this object by reference, and only this exact instance is
        /// written as "12". Any other 8000 Hz value goes through the table, where
        /// FrequencyUtil.F8000 has code "10".
        /// </summary>
        public static readonly Hertz HighFrequency8000Hertz = new Hertz(8000);

        private const int RecordTypeValue = 9;

        private readonly Ixtador61OutputFieldFactory fieldFactory;

        private readonly Field<int> idNumberField;
        private readonly Field<Ear> earField;
        private readonly Field<Hertz> frequencyField;

        private readonly Field<Measurement> airConductionMeasurementField;
        private readonly Field<Measurement> airConductionMaskingMeasurementField;
        private readonly Field<Measurement> boneConductionMeasurementField;
        private readonly Field<Measurement> boneConductionMaskingMeasurementField;
        private readonly Field<BoneVibrator> boneCalibrationTypeField;

        private readonly Field<Measurement> soundFieldMeasurementField;

        private readonly Field<Measurement> speechMeasurementField;
        private readonly Field<Measurement> speechMaskingMeasurementField;
        private readonly Field<Stimulus> speechMaskingTypeField;
        private readonly Field<int> speechNumberPresentedField;
        private readonly Field<int> speechNumberCorrectField;

        /// <summary>
        /// The base record part is written first, then the fields the factory created.
        /// </summary>
        public override void Encode(TextWriter textWriter)
        {
            base.Encode(textWriter);
            fieldFactory.Encode(textWriter);
        }

        #region Field Encoders

        /// <summary>
        /// Writes Right as '2' and Left as '3'. These two values also make up EarFieldConstraint.
        /// </summary>
        private class EarEncoder : OneCharEncoder<Ear>
        {
            private EarEncoder()
            {
                Add('2', Ear.Right);
                Add('3', Ear.Left);
            }

            public static readonly EarEncoder Instance = new EarEncoder();
        }

        /// <summary>
        /// Two-character frequency codes, with a space-padded single digit for 0 to 9. Code "12" is
        /// handled outside the table and stands for HighFrequency8000Hertz, while "21" maps to
        /// null.
        /// </summary>
        private class FrequencyEncoder : FixedStringEncoder<Hertz>
        {
            private const string HighFrequency8000HertzEncodedValue = "12";

            /// <summary>
            /// Holds the key seen by the most recent ReadKey call on this shared instance. Decode
            /// reads it right after base.Decode to detect "12".
            /// </summary>
            private string lastKeyRead = string.Empty;

            private FrequencyEncoder()
                : base(2)
            {
                Add(" 0", FrequencyUtil.F125);
                Add(" 1", FrequencyUtil.F250);
                Add(" 2", FrequencyUtil.F500);
                Add(" 3", FrequencyUtil.F750);
                Add(" 4", FrequencyUtil.F1000);
                Add(" 5", FrequencyUtil.F1500);
                Add(" 6", FrequencyUtil.F2000);
                Add(" 7", FrequencyUtil.F3000);
                Add(" 8", FrequencyUtil.F4000);
                Add(" 9", FrequencyUtil.F6000);
                Add("10", FrequencyUtil.F8000);
                Add("11", FrequencyUtil.F12000);
                Add("13", FrequencyUtil.F9000);
                Add("14", FrequencyUtil.F10000);
                Add("15", FrequencyUtil.F11200);
                Add("16", FrequencyUtil.F12500);
                Add("17", FrequencyUtil.F14000);
                Add("18", FrequencyUtil.F16000);
                Add("19", FrequencyUtil.F18000);
                Add("20", FrequencyUtil.F20000);
                Add("21", null);
            }

            public override void Encode(TextWriter textWriter, Hertz domainValue)
            {
                if (textWriter == null)
                {
                    return;
                }

                // This compares by reference, so only the HighFrequency8000Hertz object itself
                // takes this path.
                if (ReferenceEquals(HighFrequency8000Hertz, domainValue))
                {
                    textWriter.Write(HighFrequency8000HertzEncodedValue);
                    return;
                }

                base.Encode(textWriter, domainValue);
            }

            public override Hertz Decode(TextReader textReader)
            {
                if (textReader == null)
                {
                    return null;
                }

                // This check relies on base.Decode reading its key through the ReadKey override
                // below, which stores the key in lastKeyRead. When that key was "12", whatever
                // base.Decode returned is replaced by HighFrequency8000Hertz.
                var lastHertzRead = base.Decode(textReader);
                if (!HighFrequency8000HertzEncodedValue.Equals(lastKeyRead))
                {
                    return lastHertzRead;
                }

                return HighFrequency8000Hertz;
            }

            /// <summary>
            /// Overridden only to remember the key, which is returned unchanged.
            /// </summary>
            protected override string ReadKey(TextReader reader)
            {
                lastKeyRead = base.ReadKey(reader);
                return lastKeyRead;
            }

            public static readonly FrequencyEncoder Instance = new FrequencyEncoder();
        }

        /// <summary>
        /// Two-character codes for the speech masking stimulus; " 0" maps to null.
        /// </summary>
        public sealed class StimulusEncoder : FixedStringEncoder<Stimulus>
        {
            private StimulusEncoder()
                : base(2)
            {
                Add(" 0", null);
                Add(" 1", Stimulus.WhiteNoise);
                Add(" 2", Stimulus.SpeechNoise);
                Add(" 3", Stimulus.ExtA);
                Add(" 4", Stimulus.ExtB);
            }

            public static readonly StimulusEncoder Instance = new StimulusEncoder();
        }

        #endregion

        #region Field Constraints

        /// <summary>
        /// Each constraint is built from its encoder's DomainValues, which limits the field to
        /// values that encoder has a code for.
        /// </summary>
        private static readonly IConstraint<Hertz> FrequencyFieldConstraint = new MustEqualOneOf<Hertz>(FrequencyEncoder.Instance.DomainValues);
        private static readonly IConstraint<Stimulus> SpeechMaskingTypeFieldConstraint = new MustEqualOneOf<Stimulus>(MostRecentTestMessage.StimulusEncoder.Instance.DomainValues);
        private static readonly IConstraint<Ear> EarFieldConstraint = new MustEqualOneOf<Ear>(MostRecentTestMessage.EarEncoder.Instance.DomainValues);

        #endregion Field Constraints
        #region Default Field Values

        /// <summary>
        /// Each default is the first entry of the same DomainValues, so it also satisfies its
        /// field's constraint.
        /// </summary>
        private static readonly Hertz FrequencyDefaultValue = FrequencyEncoder.Instance.DomainValues.First();
        private static readonly Stimulus SpeechMaskingTypeDefaultValue = MostRecentTestMessage.StimulusEncoder.Instance.DomainValues.First();

        #endregion Default Field Values
    }
}
