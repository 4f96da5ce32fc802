using System.Globalization;
using ValbeLia.IxtadorCore.Domain.Model;

namespace ValbeLia.AlviNo.Domain.Messages.Output
{
    /// <summary>
    /// A hearing level measured for one test, and whether the subject gave no response at it.
    /// </summary>
    public class Measurement
    {
        public Measurement(Decibel hearingLevel, bool hasNoResponse)
        {
            HearingLevel = hearingLevel;
            HasNoResponse = hasNoResponse;
        }

        public Decibel HearingLevel { get; private set; }

        public bool HasNoResponse { get; private set; }

        /// <summary>
        /// A measurement from a level's text, or null when the text is not a number (nothing was
        /// measured). No value for hasNoResponse means there was a response.
        /// </summary>
        public static Measurement CreateMeasurement(string hearingLevel, bool? hasNoResponse)
        {
            double level;
            if (!double.TryParse(hearingLevel, NumberStyles.Float, CultureInfo.InvariantCulture, out level))
            {
                return null;
            }
            return new Measurement(new Decibel(level), hasNoResponse ?? false);
        }

        public static Measurement Convert(string hearingLevel)
        {
            return CreateMeasurement(hearingLevel, null);
        }
    }
}
