using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;

namespace ValbeLia.AlviNo.Domain.Communication
{
    /// <summary>
    /// A message whose text is given as it is to be sent.
    /// </summary>
    public class AdHocMessage : IMessage, IEncodable
    {
        private readonly string text;

        public AdHocMessage(string text)
        {
            this.text = text;
        }

        public void Encode(TextWriter textWriter)
        {
            textWriter.Write(text);
        }
    }
}
