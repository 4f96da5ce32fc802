using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValbeLia.IxtadorCore.Domain.Model;

namespace ValbeLia.IxtadorAudiometry.Domain
{
    public enum FrequencyCategory
    {
        /// <summary>
        /// No frequency above 8000 Hz.
        /// </summary>
        Low,
        High,
    }

    /// <summary>
    /// The audiometric test frequencies.
    /// </summary>
    public static class FrequencyUtil
    {
        public static readonly Hertz
            F125 = new Hertz(125),
            F250 = new Hertz(250),
            F500 = new Hertz(500),
            F750 = new Hertz(750),
            F1000 = new Hertz(1000),
            F1500 = new Hertz(1500),
            F2000 = new Hertz(2000),
            F3000 = new Hertz(3000),
            F4000 = new Hertz(4000),
            F6000 = new Hertz(6000),
            F8000 = new Hertz(8000),
            F9000 = new Hertz(9000),
            F10000 = new Hertz(10000),
            F11200 = new Hertz(11200),
            F12000 = new Hertz(12000),
            F12500 = new Hertz(12500),
            F14000 = new Hertz(14000),
            F16000 = new Hertz(16000),
            F18000 = new Hertz(18000),
            F20000 = new Hertz(20000);

        /// <summary>
        /// The extended high frequencies, from 8000 Hz up.
        /// </summary>
        public static readonly IEnumerable<Hertz> SortedHighFrequencies =
            new[] { F8000, F9000, F10000, F11200, F12500, F14000, F16000, F18000, F20000 };

        public static readonly IEnumerable<Hertz> SortedAllFrequencies =
            new[] { F125, F250, F500, F750, F1000, F1500, F2000, F3000, F4000, F6000, F12000 }
                .Concat(SortedHighFrequencies).OrderBy(frequency => frequency.Value).ToArray();

        /// <summary>
        /// Reads a whole number of hertz. Gives the matching test frequency, a new Hertz for any
        /// other number, or null when the text is not a number.
        /// </summary>
        public static Hertz Convert(string text)
        {
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return null;
            }
            return SortedAllFrequencies.FirstOrDefault(frequency => frequency.Value == value) ?? new Hertz(value);
        }

        public static FrequencyCategory GetFrequencyCategory(IEnumerable<Hertz> frequencies)
        {
            return frequencies.Any(frequency => frequency.Value > F8000.Value) ? FrequencyCategory.High : FrequencyCategory.Low;
        }
    }
}
