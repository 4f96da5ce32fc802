/*
 * Recognises the unit-id reply frame, a 13-character record whose character at index 1 is '7'. It
 * extracts the software revision and reports it through the delegate supplied at construction.
 */
namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
    public class InstrumentTypeRecord : IRemoteRecord
    {
        private static readonly int LENGTH = 13;
        private static readonly char RECORD_TYPE = '7';
        private static readonly int SOFTWARE_REV_NUM_CHARS = 5;
        private enum recordOffset
        {
            RecordType = 1,
            InstrumentType = 2,
            SoftwareRevision = 4,
        }
        
        public string software_revision;
        private SetDeviceSoftwareRevDelegate setDriverSoftwareRev;

        public InstrumentTypeRecord(SetDeviceSoftwareRevDelegate setSoftwareRevision)
        {
            this.setDriverSoftwareRev = setSoftwareRevision;
        }

        /// <summary>
        /// Returns the full length when the frame is recognised and 0 otherwise, so the caller can
        /// add up what the handlers claimed.
        /// </summary>
        public int ProcessData(string receivedData)
        {
            // The length includes the leading ':', the two checksum characters and the "\r\n"
            // terminator.
            if (receivedData.Length == LENGTH)
            {
                //it's the right length
                if (receivedData[(int)recordOffset.RecordType] == InstrumentTypeRecord.RECORD_TYPE)
                {
                    // Takes the 5 characters at indexes 4 to 8; for ":7xxABCDEcc\r\n" that is
                    // "ABCDE".
                    software_revision = receivedData.Substring((int)recordOffset.SoftwareRevision, InstrumentTypeRecord.SOFTWARE_REV_NUM_CHARS);
                    // A null delegate still lets the record be recognised; only the callback is
                    // skipped.
                    if (this.setDriverSoftwareRev != null)
                    {
                        this.setDriverSoftwareRev(software_revision);
                    }
                    return receivedData.Length;
                }
            }
            return 0;
        }
    }
}
