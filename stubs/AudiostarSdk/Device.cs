// Stand-in for the USB audiometer maker's device SDK (a device: it is not rebuilt). The device is
// the folder that the environment variable AUDIOSTAR_DEVICE names; no variable or no folder means
// no device. In the folder:
//   connected                the device is plugged in while this file exists
//   firmware, serial         its firmware version (e.g. 1.1) and serial number
//   sessions/*.xml           the patient's sessions, newest first by file name
//   archived.xml             the archived session
//   clock                    the device clock's offset from the computer's clock (d.hh:mm:ss)
//   patientlist.xml          written by SavePatientList
//   request-patient-list,    appearing, raise PatientListRequested or SessionTransfer, and are
//   session-transfer         then deleted
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Message = System.Windows.Forms.Message;
using IA.Common.GeneralHardware;
using IA.Common.GeneralHardware.Auxiliary;
using IA.Common.GeneralHardware.DeviceSync;
using Ixtador.Spirit.ClinicInformation.Interface;

namespace IA.Spirit.SpiritHardware
{
    public static class SpiritHardwareFactory
    {
        public static IGeneralHardware CreateHardware(int productId, Type[] interfaceTypes)
        {
            return new DeviceFolderHardware(Environment.GetEnvironmentVariable("AUDIOSTAR_DEVICE"));
        }
    }

    internal class DeviceFolderHardware : IGeneralHardware, IDeviceSync, INotify, IVersionInfo, IRealTimeClock,
        IInstrument, IPatient, IPatientList, ISessionList
    {
        private const int PollMilliseconds = 200;
        private readonly string folder;
        private Timer pollTimer;

        public DeviceFolderHardware(string folder)
        {
            this.folder = folder;
        }

        public event Action ConnectionLost;
        public event Action DataTransferEvent;
        public event Action SessionTransfer;
        public event Action PatientListRequested;

        public static bool IsPluggedIn(string folder)
        {
            return folder != null && File.Exists(Path.Combine(folder, "connected"));
        }

        public string DetectedHardware
        {
            get { return "device folder " + folder; }
        }

        public bool Connect()
        {
            if (!IsPluggedIn(folder))
            {
                return false;
            }
            pollTimer = new Timer(Poll, null, PollMilliseconds, Timeout.Infinite);
            return true;
        }

        public void Disconnect()
        {
            var timer = Interlocked.Exchange(ref pollTimer, null);
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        public T GetInterface<T>() where T : class
        {
            return this as T;
        }

        public void NotifyDataTransferEvent()
        {
            ThreadPool.QueueUserWorkItem(state => Raise(DataTransferEvent));
        }

        public Version FirmwareVersion
        {
            get { return Version.Parse(Read("firmware")); }
        }

        public DateTime DateTime
        {
            get { return DateTime.Now + ClockOffset(); }
            set { File.WriteAllText(Path.Combine(folder, "clock"), (value - DateTime.Now).ToString("c", CultureInfo.InvariantCulture)); }
        }

        public string SerialNumber
        {
            get { return Read("serial"); }
        }

        public string CurrentXmlSession
        {
            get { return XmlSessions.FirstOrDefault() ?? string.Empty; }
        }

        public IEnumerable<string> XmlSessions
        {
            get { return SessionFiles().Select(File.ReadAllText); }
        }

        public void ClearSession()
        {
            foreach (var file in SessionFiles())
            {
                File.Delete(file);
            }
        }

        public void SavePatientList(string patientListXml)
        {
            File.WriteAllText(Path.Combine(folder, "patientlist.xml"), patientListXml);
        }

        public string ArchivedSession
        {
            get { return File.ReadAllText(Path.Combine(folder, "archived.xml")); }
        }

        private void Poll(object state)
        {
            if (!IsPluggedIn(folder))
            {
                Disconnect();
                Raise(ConnectionLost);
                return;
            }
            RaiseIfAppeared("request-patient-list", PatientListRequested);
            RaiseIfAppeared("session-transfer", SessionTransfer);
            var timer = pollTimer;
            if (timer != null)
            {
                timer.Change(PollMilliseconds, Timeout.Infinite);
            }
        }

        private void RaiseIfAppeared(string fileName, Action notification)
        {
            var path = Path.Combine(folder, fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
                Raise(notification);
            }
        }

        private static void Raise(Action notification)
        {
            if (notification != null)
            {
                notification();
            }
        }

        private string Read(string fileName)
        {
            return File.ReadAllText(Path.Combine(folder, fileName)).Trim();
        }

        private TimeSpan ClockOffset()
        {
            var path = Path.Combine(folder, "clock");
            return File.Exists(path) ? TimeSpan.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture) : TimeSpan.Zero;
        }

        private IEnumerable<string> SessionFiles()
        {
            var sessions = Path.Combine(folder, "sessions");
            return Directory.Exists(sessions)
                ? Directory.GetFiles(sessions, "*.xml").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).ToList()
                : new List<string>();
        }
    }
}

namespace IA.Common.Logic.Tools
{
    using IA.Spirit.SpiritHardware;

    /// <summary>
    /// Reports the device folder's "connected" file appearing as an arrival (also at Start, when
    /// it is there) and disappearing as a departure.
    /// </summary>
    public class UsbDeviceArrivalWatcher
    {
        private readonly object lockObject = new object();
        private Timer pollTimer;
        private bool isPluggedIn;

        public UsbDeviceArrivalWatcher(int vendorId, int productId)
        {
        }

        public event Action<Message> DeviceArrivedEvent;
        public event Action<Message> DeviceDepartedEvent;

        public void Start()
        {
            pollTimer = AutoDispose.Add(new Timer(Poll, null, 0, 200));
        }

        public void Stop()
        {
            pollTimer.Dispose();
        }

        private void Poll(object state)
        {
            var nowPluggedIn = DeviceFolderHardware.IsPluggedIn(Environment.GetEnvironmentVariable("AUDIOSTAR_DEVICE"));
            lock (lockObject)
            {
                if (nowPluggedIn == isPluggedIn)
                {
                    return;
                }
                isPluggedIn = nowPluggedIn;
            }
            var handler = nowPluggedIn ? DeviceArrivedEvent : DeviceDepartedEvent;
            if (handler != null)
            {
                handler(new Message());
            }
        }
    }

    /// <summary>
    /// Disposes what the SDK's watchers left open.
    /// </summary>
    public static class AutoDispose
    {
        private static readonly List<IDisposable> Disposables = new List<IDisposable>();

        internal static T Add<T>(T disposable) where T : IDisposable
        {
            lock (Disposables)
            {
                Disposables.Add(disposable);
            }
            return disposable;
        }

        public static void Cleanup()
        {
            lock (Disposables)
            {
                Disposables.ForEach(disposable => disposable.Dispose());
                Disposables.Clear();
            }
        }
    }
}
