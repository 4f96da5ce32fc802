// Stand-in for the interfaces of the USB audiometer maker's device SDK: only the members this
// project calls. Device.cs implements them over a folder that stands for the device.
using System;
using System.Collections.Generic;

namespace IA.Common.GeneralHardware
{
    public interface IGeneralHardware
    {
        event Action ConnectionLost;
        string DetectedHardware { get; }
        bool Connect();
        void Disconnect();
        T GetInterface<T>() where T : class;
    }
}

namespace IA.Common.GeneralHardware.Auxiliary
{
    public interface IVersionInfo
    {
        Version FirmwareVersion { get; }
    }

    public interface IRealTimeClock
    {
        DateTime DateTime { get; set; }
    }
}

namespace IA.Common.GeneralHardware.DeviceSync
{
    public interface IDeviceSync
    {
        event Action DataTransferEvent;
        void NotifyDataTransferEvent();
    }

    public interface INotify
    {
        event Action SessionTransfer;
        event Action PatientListRequested;
    }
}

namespace Ixtador.Spirit.ClinicInformation.Interface
{
    public interface IInstrument
    {
        string SerialNumber { get; }
    }

    public interface IPatient
    {
        string CurrentXmlSession { get; }
        IEnumerable<string> XmlSessions { get; }
        void ClearSession();
    }

    public interface IPatientList
    {
        void SavePatientList(string patientListXml);
    }

    public interface ISessionList
    {
        string ArchivedSession { get; }
    }
}
