/*
 * Keeps at most one connection to an Audiostar device and publishes it through CurrentAudiostar
 * change notifications. A USB watcher started in the constructor turns device arrival into a
 * connect attempt. Start also connects, a lost connection disconnects, and Stop disconnects and
 * stops the watcher. The watcher reference, the connected device and both flags are read and
 * written under lockObject, while the property is set outside it so listeners run unlocked.
 * Connect and disconnect coordinate through Monitor.Wait and PulseAll on that lock, so a
 * disconnect waits for a connect in progress.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using ValbeLia.IxtadorCore.Framework.Property;
using ValbeLia.IxtadorCore.Util;
using IA.Common.GeneralHardware;
using IA.Common.Logic.Tools;
using IA.Spirit.SpiritHardware;
using log4net;
using System.Windows.Forms;
using Ixtador.Spirit.ClinicInformation.Interface;

namespace ValbeLia.AlviNo.Domain.Audiometers.Audiostar
{
    public class AudiostarConnector : NotifyPropertyChanged
    {
        #region Decls

        /// <summary>
        /// Passed to the USB watcher; the product id also goes to the hardware factory in
        /// ConnectToAudiostar.
        /// </summary>
        private const int AudiostarUsbVid = 0xEDA;      //  3818
        private const int AudiostarUsbPid = 0x4001;     // 16385 

        public static readonly string CurrentAudiostarPropertyName = GetPropertyName(x => x.CurrentAudiostar);

        private static readonly Type ClassType = typeof(AudiostarConnector);
        private static readonly ILog Logger = LogManager.GetLogger(ClassType);

        private UsbDeviceArrivalWatcher usbDeviceArrivalWatcher;
        private readonly object lockObject = new object();
        /// <summary>
        /// Set while a watcher is being built, so a concurrent StartUsbWatcher returns instead of
        /// building another.
        /// </summary>
        private bool isStarting;

        /// <summary>
        /// Lock-guarded copy used for decisions. currentAudiostarProperty holds the published copy
        /// and is updated after it, outside the lock.
        /// </summary>
        private IGeneralHardware currentAudiostar;
        private readonly Property<IGeneralHardware> currentAudiostarProperty;
        /// <summary>
        /// True from the start of a connect until its result is published; DisconnectFromAudiostar
        /// waits while it is set.
        /// </summary>
        private bool isConnecting;

        #endregion

        #region Constructor

        public AudiostarConnector()
        {
            var factory = new PropertyFactory<AudiostarConnector>(OnPropertyChangedEvent);
            factory.CreateProperty(CurrentAudiostarPropertyName, out currentAudiostarProperty);
            // Arrivals are seen from construction on, and an exception from starting the watcher
            // propagates out of the constructor.
            StartUsbWatcher();
        }

        #endregion

        #region Properties

        public IGeneralHardware CurrentAudiostar
        {
            get { return currentAudiostarProperty.Value; }
        }

        private static string GetPropertyName(Expression<Func<AudiostarConnector, object>> propertyExpression)
        {
            return TypeUtil.GetPropertyName(propertyExpression);
        }

        #endregion

        #region Member Functions

        public void Start()
        {
            ConnectToAudiostar();
        }

        private void StartUsbWatcher()
        {
            UsbDeviceArrivalWatcher watcher = null;
            lock (lockObject)
            {
                if (usbDeviceArrivalWatcher != null || isStarting)
                    return;

                isStarting = true;
            }

            try
            {
                watcher = new UsbDeviceArrivalWatcher(AudiostarUsbVid, AudiostarUsbPid);

                try
                {
                    watcher.DeviceArrivedEvent += OnUsbDeviceArrived;
                    watcher.DeviceDepartedEvent += OnUsbDeviceDeparted;
                    watcher.Start();
                }
                catch (Exception)
                {
                    // On a failed start, the handlers are removed and watcher is nulled so the
                    // finally block stores null. The exception is then rethrown.
                    var w = watcher;
                    watcher = null;
                    w.DeviceArrivedEvent -= OnUsbDeviceArrived;
                    w.DeviceDepartedEvent -= OnUsbDeviceDeparted;
                    throw;
                }
            }
            finally
            {
                lock (lockObject)
                {
                    usbDeviceArrivalWatcher = watcher;
                    isStarting = false;
                }
            }
        }

        public void Stop()
        {
            DisconnectFromAudiostar();
            StopUsbWatcher();
        }

        #endregion

        #region Event handlers
        private void OnUsbDeviceArrived(Message message)
        {
            Logger.InfoFormat("OnUsbDeviceArrived, message = {0}.", message);

            lock (lockObject)
            {
                // Arrivals after StopUsbWatcher has cleared the watcher are ignored.
                if (usbDeviceArrivalWatcher == null)
                    return;
            }

            ConnectToAudiostar();
        }

        private void ConnectToAudiostar()
        {
            lock (lockObject)
            {
                // Returns at once when a device is bound or another connect is running, so only
                // one hardware object is connected at a time.
                if (currentAudiostar != null || isConnecting)
                    return;

                isConnecting = true;
            }

            // Creation, the pause and Connect all run outside the lock, so other callers are not
            // held for seconds.
            var audiostarSpiritHardware = SpiritHardwareFactory.CreateHardware(AudiostarUsbPid, typeof(IInstrument).Assembly.GetExportedTypes());
            try
            {
                try
                {
                    System.Threading.Thread.Sleep(2000);    // Audiostar most recent session shows "No Sessions" if no sleep added here.
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                try
                {
                    // A false return or an exception leaves null, which the finally block still
                    // publishes.
                    if (!audiostarSpiritHardware.Connect())
                    {
                        audiostarSpiritHardware = null;
                        Logger.Warn("Failed to create connection to Spirit Hardware.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    audiostarSpiritHardware = null;
                    Logger.WarnFormat("Failed to create connection to Spirit Hardware, error message = {0}.", ex.Message);
                    return;
                }

                // Subscribed only after a successful connect.
                audiostarSpiritHardware.ConnectionLost += OnConnectionLost;
            }
            finally
            {
                // The result, null on failure, is always published, and the property change is
                // raised outside the lock. isConnecting is cleared only after that, so a
                // disconnect waiting for this connect finds the device published.
                lock (lockObject)
                {
                    currentAudiostar = audiostarSpiritHardware;
                }
                currentAudiostarProperty.Value = audiostarSpiritHardware;
                lock (lockObject)
                {
                    isConnecting = false;
                    Monitor.PulseAll(lockObject);
                }
            }
        }

        public void DisconnectFromAudiostar()
        {
            IGeneralHardware audiostarSpiritHardware = null;

            // Taking the device out under the lock means only one caller disconnects it. A connect
            // in progress is waited for, so the device it brings is disconnected too.
            lock (lockObject)
            {
                // Wait releases the lock while blocked; PulseAll at the end of ConnectToAudiostar
                // wakes it.
                while (isConnecting)
                    Monitor.Wait(lockObject);
                if (currentAudiostar == null)
                    return;

                audiostarSpiritHardware = currentAudiostar;
                currentAudiostar = null;
            }

            try
            {
                // Removed before Disconnect, so a ConnectionLost raised during the disconnect does
                // not reach this class.
                audiostarSpiritHardware.ConnectionLost -= OnConnectionLost;
                audiostarSpiritHardware.Disconnect();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                try
                {
                    // Null is published even when Disconnect threw, and exceptions from listeners
                    // of that change are swallowed.
                    currentAudiostarProperty.Value = null;
                }
                catch { }
            }
        }

        private void StopUsbWatcher()
        {
            UsbDeviceArrivalWatcher watcher = null;

            lock (lockObject)
            {
                if (usbDeviceArrivalWatcher == null)
                    return;

                watcher = usbDeviceArrivalWatcher;
                usbDeviceArrivalWatcher = null;
            }

            try
            {
                watcher.Stop();
            }
            finally
            {
                // Handlers are removed even if Stop throws, and that exception still reaches the
                // caller.
                watcher.DeviceArrivedEvent -= OnUsbDeviceArrived;
                watcher.DeviceDepartedEvent -= OnUsbDeviceDeparted;
                AutoDispose.Cleanup();
            }
        }

        private static void OnUsbDeviceDeparted(Message message)
        {
            Logger.DebugFormat("OnUsbDeviceDeparted, message = {0}.", message);
        }

        /// <summary>
        /// Runs the normal disconnect, which publishes null. Nothing here reconnects; a new
        /// connection needs Start or a later USB arrival.
        /// </summary>
        private void OnConnectionLost()
        {
            Logger.Warn("Lost connection to device.");
            DisconnectFromAudiostar();
        }
        #endregion //Events
    }
}
