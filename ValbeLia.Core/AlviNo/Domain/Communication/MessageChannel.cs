/*
 * Frames text messages over one stream in both directions. The constructor starts a background
 * reader that collects ASCII text, cuts out each piece between the incoming tokens and passes it
 * to the subclass's OnReceivedEncodedMessage. Setting LastMessageReceived raises
 * MessageReceivedEvent. Sending joins the start token and the encoded message, appends the
 * subclass's checksum of them and the end token, and writes the bytes under a lock on the stream.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using ValbeLia.IxtadorCore.Domain.Communication;

namespace ValbeLia.AlviNo.Domain.Communication
{
    /// <summary>
    /// A framed text channel over a stream. A background thread reads the stream and hands the
    /// text between each incoming start and end token to OnReceivedEncodedMessage; it ends
    /// quietly when the stream is closed. SendMessage writes the start token, the message, the
    /// checksum of both and the end token.
    /// </summary>
    public abstract class MessageChannel
    {
        private readonly Stream stream;
        private readonly string incomingStartToken;
        private readonly string incomingEndToken;
        private readonly string outgoingStartToken;
        private readonly string outgoingEndToken;
        private IMessage lastMessageReceived;

        protected MessageChannel(Stream stream, string incomingStartToken, string incomingEndToken,
            string outgoingStartToken, string outgoingEndToken)
        {
            this.stream = stream;
            this.incomingStartToken = incomingStartToken;
            this.incomingEndToken = incomingEndToken;
            this.outgoingStartToken = outgoingStartToken;
            this.outgoingEndToken = outgoingEndToken;
            // The reader thread starts before any derived constructor body runs, so
            // OnReceivedEncodedMessage can be called before the subclass's own fields are set.
            new Thread(Receive) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public event Action<IMessage> MessageReceivedEvent;

        /// <summary>
        /// Setting it raises MessageReceivedEvent.
        /// </summary>
        public IMessage LastMessageReceived
        {
            get { return lastMessageReceived; }
            protected set
            {
                lastMessageReceived = value;
                // Copying the delegate to a local keeps a concurrent unsubscribe from leaving null
                // between the check and the call.
                var handler = MessageReceivedEvent;
                if (handler != null)
                {
                    handler(value);
                }
            }
        }

        /// <summary>
        /// Sends nothing for null.
        /// </summary>
        public void SendMessage(IEncodable message)
        {
            if (message == null)
            {
                return;
            }
            var writer = new StringWriter();
            writer.Write(outgoingStartToken);
            message.Encode(writer);
            var text = writer.ToString();
            // The checksum covers the start token and the encoded message but not the end token.
            // Characters outside ASCII become '?' both in the checksummed bytes and in the bytes
            // sent.
            var bytes = Encoding.ASCII.GetBytes(text + CalculateAndEncodeChecksum(Encoding.ASCII.GetBytes(text)) + outgoingEndToken);
            // Locking on the stream keeps bytes from concurrent senders from interleaving. The
            // reader thread reads without this lock.
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        protected abstract string CalculateAndEncodeChecksum(byte[] datumToChecksum);

        protected abstract void OnReceivedEncodedMessage(string encodedMessage);

        private void Receive()
        {
            var buffer = new byte[256];
            var received = string.Empty;
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Text accumulates across reads because a frame can arrive split over several
                    // reads.
                    received += Encoding.ASCII.GetString(buffer, 0, count);
                    int start, end;
                    // With start token ':' and end token CR LF, received text 'x:AB' CR LF ':C'
                    // hands over 'AB' and keeps ':C' until its end arrives. Text before a start
                    // token is dropped together with its completed frame.
                    while ((start = received.IndexOf(incomingStartToken, StringComparison.Ordinal)) >= 0 &&
                           (end = received.IndexOf(incomingEndToken, start + incomingStartToken.Length, StringComparison.Ordinal)) >= 0)
                    {
                        var textStart = start + incomingStartToken.Length;
                        OnReceivedEncodedMessage(received.Substring(textStart, end - textStart));
                        received = received.Substring(end + incomingEndToken.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
