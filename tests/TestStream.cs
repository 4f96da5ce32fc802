/*
 * Lets a test play the far end of a serial link. Text queued by Receive is handed out by Read,
 * possibly across several calls, while everything written is collected for Sent and WaitForSent.
 * Reads block on a queue until text arrives or Close completes it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace ValbeLia.Tests
{
    /// <summary>
    /// One end of a stream pair: Receive queues text for the reader, Sent is what was written.
    /// Closing it ends the reader.
    /// </summary>
    internal class TestStream : Stream
    {
        /// <summary>
        /// Each Receive call adds one chunk, and Read takes the next chunk only after the current
        /// one is used up.
        /// </summary>
        private readonly BlockingCollection<byte[]> incoming = new BlockingCollection<byte[]>();
        /// <summary>
        /// Locked on itself, as Write and Sent may run on different threads.
        /// </summary>
        private readonly MemoryStream written = new MemoryStream();
        /// <summary>
        /// The buffer starts empty with offset 0, so the first Read goes straight to the queue.
        /// </summary>
        private byte[] pending = new byte[0];
        private int pendingOffset;

        public void Receive(string text)
        {
            incoming.Add(Encoding.ASCII.GetBytes(text));
        }

        public string Sent
        {
            get { lock (written) return Encoding.ASCII.GetString(written.ToArray()); }
        }

        /// <summary>
        /// Waits up to five seconds for at least the given number of characters to be sent.
        /// </summary>
        public string WaitForSent(int length)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 10 ms and returns whatever is there once the time runs out, even if it
            // is short, so callers check the length themselves.
            while (Sent.Length < length && stopwatch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
            return Sent;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (pendingOffset == pending.Length)
            {
                // Blocks with no timeout. After Close completes the queue and it has emptied,
                // TryTake fails, and returning 0 tells the reader the stream has ended.
                if (!incoming.TryTake(out pending, Timeout.Infinite))
                {
                    return 0;
                }
                pendingOffset = 0;
            }
            // Hands out no more than remains of the current chunk: a 10-byte chunk read with a
            // count of 4 gives 4, then 4, then 2.
            count = Math.Min(count, pending.Length - pendingOffset);
            Array.Copy(pending, pendingOffset, buffer, offset, count);
            pendingOffset += count;
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (written) written.Write(buffer, offset, count);
        }

        public override void Close()
        {
            // Completing the queue lets a blocked Read return 0 once the remaining chunks have
            // been taken.
            incoming.CompleteAdding();
            base.Close();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override void Flush() { }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
