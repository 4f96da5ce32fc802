namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
    /// <summary>
    /// A parser for one kind of record the instrument sends.
    /// </summary>
    internal interface IRemoteRecord
    {
        /// <summary>
        /// The number of characters of the record it claims: all of them, or 0 when the record is
        /// not its kind.
        /// </summary>
        int ProcessData(string receivedData);
    }

    public delegate void SetDeviceSoftwareRevDelegate(string softwareRevision);

    internal delegate void RequestDataDelegate();
}
