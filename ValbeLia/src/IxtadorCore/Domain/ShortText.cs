namespace ValbeLia.IxtadorCore.Domain.ModelProperties
{
    /// <summary>
    /// A short piece of text such as a name or a serial number.
    /// </summary>
    public class ShortText
    {
        private readonly string text;

        public ShortText(string text)
        {
            this.text = text;
        }

        public static ShortText CreateShortText(string text)
        {
            return new ShortText(text);
        }

        /// <summary>
        /// Null gives null.
        /// </summary>
        public static explicit operator string(ShortText shortText)
        {
            return shortText == null ? null : shortText.text;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
