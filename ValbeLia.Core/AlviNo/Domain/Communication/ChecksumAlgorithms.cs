/*
 * Computes one checksum value for a block of bytes, always in the range 0 through 255.
 */
namespace ValbeLia.AlviNo.Domain.Communication
{
    public static class ChecksumAlgorithms
    {
        /// <summary>
        /// The sum of the bytes, modulo 256.
        /// </summary>
        public static int CalculateArithmeticSumChecksum(byte[] data)
        {
            // An empty array skips the loop and returns 0.
            int sum = 0;
            foreach (var datum in data)
            {
                // Reducing at each step keeps the running sum under 256, so it cannot overflow;
                // for example, bytes 200 then 100 give 300 % 256 = 44.
                sum = (sum + datum) % 256;
            }
            return sum;
        }
    }
}
