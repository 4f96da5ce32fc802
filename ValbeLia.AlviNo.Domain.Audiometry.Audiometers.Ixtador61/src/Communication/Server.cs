/*
 * Receiving side of the channel. It checksums frame bytes with the arithmetic-sum algorithm and
 * hands each received encoded frame to the input message factory. A successful decode is kept as
 * the last message received.
 */
using System.IO;
using ValbeLia.AlviNo.Domain.Communication;
using Encoding = System.Text.Encoding;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Communication
{
    public class Server : Protocol
    {
        /// <summary>
        /// A single ASCII 0x06 (ACK) character, sent as an ad hoc message with no record structure.
        /// </summary>
        public static AdHocMessage AckMessage = new AdHocMessage(new string('\x06', 1));

        public Server(Stream stream)
            : base(stream)
        {
        }

        private static readonly Messages.Input.Ixtador61InputMessageFactory Ixtador61InputMessageFactoryInstance = Messages.Input.Ixtador61InputMessageFactory.Instance;

        /// <summary>
        /// The checksum covers the raw bytes exactly as supplied and is rendered with the shared
        /// two-digit hex encoding.
        /// </summary>
        protected override string CalculateAndEncodeChecksum(byte[] datumToChecksum)
        {
            return EncodeChecksum(ChecksumAlgorithms.CalculateArithmeticSumChecksum(datumToChecksum));
        }

        protected override void OnReceivedEncodedMessage(string encodedMessage)
        {
            var message = Ixtador61InputMessageFactoryInstance.DecodeMessage(encodedMessage);
            // A null result drops the frame, so LastMessageReceived keeps its earlier value.
            if (message == null)
                return;

            LastMessageReceived = message;
        }
    }
}
