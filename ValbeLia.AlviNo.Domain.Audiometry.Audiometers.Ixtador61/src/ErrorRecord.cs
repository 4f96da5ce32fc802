/*
 * Record handler that claims no input: ProcessData returns 0 for every frame, so it adds nothing
 * to the caller's byte count.
 */
namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
    internal class ErrorRecord : IRemoteRecord
    {
        private enum recordOffset
        {
            RecordType = 1,
        }
        public int ProcessData(string receivedData)
        {
            return 0;
        }
    }
}
