/*
 * Hosts one service object on two named-pipe endpoints, one public and one private, over a single
 * audiogram source. Clients register a GUID. When the source raises PropertyChanged for
 * MostRecentSession or IsEnabled, the service opens a new callback channel to each client's own
 * pipe and pushes either the session text or the connection state. A client whose pipe is gone is
 * queued and then dropped at the end of that same event. Connect and disconnect requests run on
 * new threads. A disconnect arms a timer that reconnects after the given number of seconds, and
 * the timer is killed when the source reports enabled again or when Close runs.
 */
namespace ValbeLia.GalvoTor.AudiostarPublicInterface
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ServiceModel;
    using System.Timers;

    using log4net;

    using ValbeLia.AudiometryPrivateInterface;
    using ValbeLia.AudiometryPublicInterface;
    using ValbeLia.AlviNo.Domain.Audiometers.Audiostar;
    using ValbeLia.AlviNo.Domain.Hardware;

    /// <summary>
    /// Single instance mode means the object passed to ServiceHost serves every call, so the client
    /// list and requestingClient are shared by all clients. Reentrant lets calls arrive while the
    /// service is inside a call.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public class PublicInterfaceService : IPublicInterfaceService, IPrivateInterfaceService
    {
        private static readonly Type ClassType = typeof(PublicInterfaceService);
        private static readonly ILog Logger = LogManager.GetLogger(ClassType);
        private readonly ServiceHost host;
        private readonly AudiostarAudiogramSource audiogramSourceData;
        /// <summary>
        /// Each GUID here is reached through the pipe address ending in "Client_" plus that GUID.
        /// </summary>
        private readonly List<Guid> registeredClients = new List<Guid>();
        /// <summary>
        /// Clients whose callback endpoint was not found are queued here. They are removed only
        /// after the notification loops have finished.
        /// </summary>
        private readonly List<Guid> unregisterClients = new List<Guid>();
        /// <summary>
        /// Guid.Empty means no single client is waiting. RequestData sets this so the next session
        /// update goes only to that client.
        /// </summary>
        private Guid requestingClient = Guid.Empty;
        private Timer reconnectTimer;
        private readonly object reconnectTimerLock = new object();
        private bool ignoreConnectionChange;

        public PublicInterfaceService(AudiostarAudiogramSource audiogramSource)
        {
            audiogramSourceData = audiogramSource;
            audiogramSourceData.PropertyChanged += OnAudiogramSourcePropertyChangedEvent;

            host = new ServiceHost(this);
            // "BindingSettings" names a binding configuration that is read from the application
            // configuration file.
            var binding = new NetNamedPipeBinding("BindingSettings");
            host.AddServiceEndpoint(typeof(IPublicInterfaceService), binding, "net.pipe://localhost/GalvoTor/Server");
            host.AddServiceEndpoint(typeof(IPrivateInterfaceService), binding, "net.pipe://localhost/GalvoTor/PrivateServer");            
            // The host starts listening as soon as the object is constructed.
            host.Open();
        }

        public event Action<bool> DeviceConnectionChanged = (connected) =>
        {
        };

        private void OnAudiogramSourcePropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyUtil.GetPropertyName<IAudiogramSource>(it => it.MostRecentSession))
            {
                // A pending RequestData takes priority. Only the requester gets this update, and
                // the request is then cleared, so later updates go to every registered client
                // again.
                if (requestingClient != Guid.Empty)
                {
                    PostNewData(requestingClient);
                    requestingClient = Guid.Empty;
                }
                else
                {
                    // The loop runs over a copy, so a Register or Unregister that re-enters during
                    // a callback cannot break the enumeration.
                    foreach (Guid clientId in new List<Guid>(registeredClients))
                    {
                        PostNewData(clientId);
                    }
                }
            }

            if (e.PropertyName == PropertyUtil.GetPropertyName<IAudiogramSource>(it => it.IsEnabled))
            {                
                Logger.Info("Connection Changed: " + audiogramSourceData.IsEnabled);
                DeviceConnectionChanged(audiogramSourceData.IsEnabled);

                // A pending reconnect is cancelled once the device reports enabled, so the timer
                // stops calling ConnectInstrument.
                lock (reconnectTimerLock)
                {
                    if (reconnectTimer != null && reconnectTimer.Enabled && audiogramSourceData.IsEnabled)
                    {
                        KillReconnectTimer();
                    }
                }

                foreach (var clientId in new List<Guid>(registeredClients))
                {
                    PostConnectionChanged(clientId);
                }
            }

            // This runs on every PropertyChanged, including unrelated properties, so queued
            // clients are dropped at the first event after they failed.
            if (unregisterClients.Count > 0)
            {
                foreach (var item in unregisterClients)
                {
                    Unregister(item);
                }

                unregisterClients.Clear();
            }
        }

        private void PostNewData(Guid client)
        {
            using (var channel = new ChannelFactory<IPublicInterfaceCallbacks>(new NetNamedPipeBinding(), new System.ServiceModel.EndpointAddress("net.pipe://localhost/GalvoTor/Client_" + client)))
            {
                var proxy = channel.CreateChannel();
                try
                {
                    // A null session is sent as an empty string.
                    proxy.OnNewData(audiogramSourceData.MostRecentSession != null ? audiogramSourceData.MostRecentSession.ToString() : "");
                }
                catch (System.ServiceModel.EndpointNotFoundException ex)
                {                    
                    // A missing endpoint means the client's pipe is gone, so the client is queued
                    // for removal. Any other exception is only logged and the client stays
                    // registered.
                    unregisterClients.Add(client);
                    Logger.Error(ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex.Message);
                }
                finally
                {
                    CloseChannel((System.ServiceModel.ICommunicationObject)proxy);
                }
            }
        }

        private void PostConnectionChanged(Guid client)
        {
            using (var channel = new ChannelFactory<IPublicInterfaceCallbacks>(new NetNamedPipeBinding(), new System.ServiceModel.EndpointAddress("net.pipe://localhost/GalvoTor/Client_" + client)))
            {
                var proxy = channel.CreateChannel();
                try
                {
                    if (proxy != null)
                    {
                        if (audiogramSourceData.IsEnabled)
                        {
                            // Connected clients receive the serial number and instrument type on
                            // every change.
                            proxy.OnDeviceConnected(GetSerialNumber(), GetInstrumentType());
                        }
                        else
                        {
                            proxy.OnDeviceDisconnected();
                        }
                    }
                }
                catch (System.ServiceModel.EndpointNotFoundException ex)
                {
                    unregisterClients.Add(client);
                    Logger.Error(ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex.Message);
                }
                finally
                {
                    CloseChannel((System.ServiceModel.ICommunicationObject)proxy);
                }
            }
        }

        /// <summary>
        /// Tries a graceful Close and logs any failure. Abort still runs in finally, so a faulted
        /// channel is torn down either way.
        /// </summary>
        private static void CloseChannel(System.ServiceModel.ICommunicationObject channel)
        {
            try
            {
                channel.Close();
            }
            catch (Exception e)
            {
                Logger.Debug(e.Message);
            }
            finally
            {
                channel.Abort();
            }
        }

        public void Close()
        {
            // Detached first so no data or connection callbacks are posted while clients are told
            // of shutdown, and no reconnect is started after it.
            audiogramSourceData.PropertyChanged -= OnAudiogramSourcePropertyChangedEvent;
            // Cancels any pending reconnect so the device is not restarted after shutdown.
            KillReconnectTimer();
            
            // Every registered client is told of the shutdown before the host stops listening.
            foreach (var clientId in new List<Guid>(registeredClients))
            {
                PostClosing(clientId);
            }

            try
            {
                // Uses the same close-then-abort pattern as CloseChannel.
                host.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                host.Abort();
            }
        }

        private void PostClosing(Guid client)
        {
            using (var channel = new ChannelFactory<IPublicInterfaceCallbacks>(new NetNamedPipeBinding(), new System.ServiceModel.EndpointAddress("net.pipe://localhost/GalvoTor/Client_" + client)))
            {
                var proxy = channel.CreateChannel();
                try
                {
                    if (proxy != null)
                    {
                        proxy.OnServerShuttingDown();
                    }
                }
                catch (System.ServiceModel.EndpointNotFoundException ex)
                {                    
                    unregisterClients.Add(client);
                    Logger.Error(ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex.Message);
                }
                finally
                {
                    CloseChannel((System.ServiceModel.ICommunicationObject)proxy);
                }
            }
        }

        #region Private Interface Implementation
        /// <summary>
        /// Always returns true, so the only information a caller gets is that the call succeeded.
        /// </summary>
        public bool ServerReady()
        {
            return true;
        }

        /// <summary>
        /// Duplicate registrations are ignored, and Unregister ignores unknown IDs.
        /// </summary>
        public void Register(Guid clientID)
        {
            if (!registeredClients.Contains(clientID))
            {
                registeredClients.Add(clientID);
            }
        }

        public void Unregister(Guid clientID)
        {
            if (registeredClients.Contains(clientID))
            {
                registeredClients.Remove(clientID);
            }
        }

        /// <summary>
        /// When no device is enabled, this logs and returns without recording the client. Otherwise
        /// the data reaches this client when the source next raises PropertyChanged for
        /// MostRecentSession.
        /// </summary>
        public void RequestData(Guid clientID)
        {
            if (!audiogramSourceData.IsEnabled)
            {
                Logger.Warn("RequestData; No Device Connected");
                return;
            }

            requestingClient = clientID;
            audiogramSourceData.RefreshMostRecentSession();
        }

        public void ClearSession()
        {
            if (!audiogramSourceData.IsEnabled)
            {
                Logger.Warn("ClearSession; No Device Connected");
                return;
            }

            audiogramSourceData.ClearSession();
        }
        #endregion

        #region Public Interface Implementation
        public Version GetDeviceVersion()
        {
            return audiogramSourceData.AudioStarVersionInfo;
        }

        public string GetSerialNumber()
        {
            return (string)audiogramSourceData.SerialNumber;
        }

        public string GetInstrumentType()
        {
            return (string)audiogramSourceData.InstrumentType;
        }

        public string GetData()
        {
            // Returns an empty string rather than throwing when no device is enabled.
            if (!audiogramSourceData.IsEnabled)
            {
                Logger.Warn("No Device Connected");
                return string.Empty;
            }

            return audiogramSourceData.GetCurrentXmlSession();
        }

        public bool IsConnected()
        {
            return audiogramSourceData.IsEnabled;
        }

        /// <summary>
        /// Returns at once. The disconnect and the timer setup run on a new thread, and the timeout
        /// in seconds is passed boxed as an object.
        /// </summary>
        public void DisconnectInstrument(int timeout)
        {
            Logger.Info("Disconnect Instrument");
            ignoreConnectionChange = true;
            var disconnectThread = new System.Threading.Thread(Disconnect) { Name = "Disconnect Instrument" };
            disconnectThread.Start(timeout);
        }

        public void ConnectInstrument()
        {
            Logger.Info("Connect Instrument");
            ignoreConnectionChange = true;
            var connectThread = new System.Threading.Thread(Connect) { Name = "Connect Instrument" };
            connectThread.Start();
        }

        /// <summary>
        /// A System.Timers.Timer has AutoReset set to true by default, so this keeps firing every
        /// interval until KillReconnectTimer runs. That happens once the source reports enabled.
        /// </summary>
        private void OnReconnectTimer(object sender, ElapsedEventArgs e)
        {
            ignoreConnectionChange = true;
            ConnectInstrument();
        }

        private void Disconnect(object timeout)
        {
            audiogramSourceData.Disconnect();

            lock (reconnectTimerLock)
            {
                // The first disconnect creates the timer. A later disconnect restarts the existing
                // timer with the new interval, so the countdown begins again from that moment.
                if (reconnectTimer == null)
                {
                    reconnectTimer = new Timer();
                    reconnectTimer.Elapsed += OnReconnectTimer;
                    // The timeout is in seconds, so a value of 30 gives an interval of 30000 ms.
                    reconnectTimer.Interval = (int)timeout * 1000;
                    reconnectTimer.Start();
                }
                else
                {
                    reconnectTimer.Stop();
                    reconnectTimer.Interval = (int)timeout * 1000;
                    reconnectTimer.Start();
                }
            }
        }

        private void Connect()
        {
            audiogramSourceData.Start();
        }

        private void KillReconnectTimer()
        {
            lock (reconnectTimerLock)
            {
                // Does nothing when no timer exists. The field is set to null so the next
                // Disconnect creates a new timer.
                if (reconnectTimer != null)
                {
                    reconnectTimer.Stop();
                    reconnectTimer.Elapsed -= OnReconnectTimer;
                    reconnectTimer.Dispose();
                    reconnectTimer = null;
                }
            }
        }
        #endregion
    }

}
