/*
 * Translates a Measurement to and from a four-character hexadecimal field. Encoding clamps the
 * hearing level to -20..120, doubles it and adds 300 when there was no response. A null
 * measurement is written as a sentinel: -32768 for Instance and 32767 for MaskingInstance.
 * Decoding reverses these steps and turns the sentinels back into null. The two static instances
 * differ only in that masking flag, and both share one HexadecimalEncoder.
 */
using System;
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.AlviNo.Domain.Messages.Encoders;
using ValbeLia.AlviNo.Domain.Messages.Output;
using log4net;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output.Encoders
{
    public sealed class MeasurementEncoder : IEncoder<Measurement>
    {
        private readonly bool isMaskingEncodingUsed;

        /// <summary>
        /// Private, so the only instances are Instance and MaskingInstance. It only stores the
        /// flag, so those instances can be built before the Encoder field further down is
        /// initialized.
        /// </summary>
        private MeasurementEncoder(bool isMaskingEncodingUsed)
        {
            this.isMaskingEncodingUsed = isMaskingEncodingUsed;
        }

        public int NumberOfCharacters
        {
            get { return Encoder.NumberOfCharacters; }
        }

        public void Encode(TextWriter textWriter, Measurement measurement)
        {
            if (textWriter == null)
            {
                return;
            }

            if (measurement == null)
            {
                Encoder.Encode(textWriter, isMaskingEncodingUsed ? IsNotMaskedEncodedValue : IsNotTestedEncodedValue);
                return;
            }

            var hearingLevel = FixHearingLevelIfNeeded((int)measurement.HearingLevel);
            // Example: 35 dB becomes 70, and with no response 370. Encoded values run from -40 to
            // 240 with a response and from 260 to 540 without.
            var encodedHearingLevel = hearingLevel * 2;
            if (measurement.HasNoResponse)
            {
                encodedHearingLevel += NoResponseHearingLevelFlagAndAdjustmentValue;
            }
            Encoder.Encode(textWriter, encodedHearingLevel);
        }

        public Measurement Decode(TextReader textReader)
        {
            if (textReader == null)
            {
                return null;
            }

            var hearingLevel = Encoder.Decode(textReader);
            // -32768 means null for both instances. 32767 means null only for MaskingInstance;
            // otherwise it is decoded as a hearing level.
            if (hearingLevel == IsNotTestedEncodedValue || (isMaskingEncodingUsed && hearingLevel == IsNotMaskedEncodedValue))
            {
                return null;
            }

            // 260 is the smallest no-response value (300 + 2 × -20), above the largest response
            // value of 240. Example: 370 is a no-response value, becomes 70, then 35 dB.
            var hasNoResponse = hearingLevel >= NoResponseHearingLevelFlagAndAdjustmentValue - 40;
            if (hasNoResponse)
            {
                hearingLevel -= NoResponseHearingLevelFlagAndAdjustmentValue;
            }
            // Integer division truncates toward zero, so an odd value such as 71 decodes to 35.
            return new Measurement(new Decibel(FixHearingLevelIfNeeded(hearingLevel / 2)), hasNoResponse);
        }

        private static int FixHearingLevelIfNeeded(int hearingLevel)
        {
            if (MinimumHearingLevelValue > hearingLevel || hearingLevel > MaximumHearingLevelValue)
            {
                // Format arguments are evaluated left to right, so {0} still shows the original
                // value while the assignment in the last argument stores the clamped one. For
                // example, 130 is logged and then returned as 120.
                var logMessage = String.Format(
                    "Hearing level value of {0} is outside of allowed range of {1} to {2}; the value was adjusted to {3}.",
                    hearingLevel,
                    MinimumHearingLevelValue,
                    MaximumHearingLevelValue,
                    (hearingLevel = Math.Min(
                        Math.Max(hearingLevel,
                        MinimumHearingLevelValue),
                        MaximumHearingLevelValue)));
                Logger.Warn(logMessage);
            }
            return hearingLevel;
        }

        private const int IsNotTestedEncodedValue = -32768;
        private const int IsNotMaskedEncodedValue = 32767;
        private const int NoResponseHearingLevelFlagAndAdjustmentValue = 300;
        private const int MinimumHearingLevelValue = -20;
        private const int MaximumHearingLevelValue = 120;

        private static readonly Type ClassType = typeof(MeasurementEncoder);
        private static readonly ILog Logger = LogManager.GetLogger(ClassType);

        public static readonly MeasurementEncoder Instance = new MeasurementEncoder(false);
        public static readonly MeasurementEncoder MaskingInstance = new MeasurementEncoder(true);

        private static readonly HexadecimalEncoder Encoder = new HexadecimalEncoder(4, true);
    }
}
