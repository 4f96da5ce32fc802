/*
 * Shared framing and checksum helpers for this audiometer's serial channel. Derived channels
 * inherit the token setup and reuse the two static checksum helpers when building or checking
 * frames.
 */
using System.IO;
using System.Text;
using ValbeLia.AlviNo.Domain.Communication;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Communication
{
    public abstract class Protocol : MessageChannel
    {
        protected static readonly string StartToken = ":";
        protected static readonly string IncomingEndToken = "\n";
        protected static readonly string OutgoingEndToken = "\r\n";

        /// <summary>
        /// Passes the start token twice to the base: once paired with the bare line feed that ends
        /// incoming frames, once with the carriage return plus line feed that ends outgoing ones.
        /// </summary>
        protected Protocol(Stream stream)
            : base(stream, StartToken, IncomingEndToken, StartToken, OutgoingEndToken)
        {
        }

        protected static int CalculateChecksum(string message)
        {
            return ChecksumAlgorithms.CalculateArithmeticSumChecksum(Encoding.ASCII.GetBytes(message));
        }

        /// <summary>
        /// "X2" gives uppercase hexadecimal with at least two digits, so 10 becomes "0A" and 171
        /// becomes "AB".
        /// </summary>
        protected static string EncodeChecksum(int checksum)
        {
            return checksum.ToString("X2");
        }
    }
}
