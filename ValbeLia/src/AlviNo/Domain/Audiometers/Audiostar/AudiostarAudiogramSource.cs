/*
 * Turns a connected Audiostar device into an audiogram source. It listens to an
 * AudiostarConnector, and each time the connector publishes a different device the handler drops
 * the old device's subscriptions, gets the new device's sync, notify, version and instrument
 * interfaces, and enables the source. Sessions reach MostRecentSession by two routes: the data
 * transfer event reads the patient's first XML session, and the session transfer notification
 * reads the archived session. On firmware 1.1 or later the device can also request a patient list,
 * which a worker thread reads from an XML or CSV file and hands back. While UpdateDateTime is set,
 * a timer keeps the device clock within a minute of local time.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ValbeLia.IxtadorAudiometry.Domain.Model;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.IxtadorCore.Domain.ModelEntities;
using ValbeLia.IxtadorCore.Domain.ModelProperties;
using ValbeLia.IxtadorCore.Framework;
using ValbeLia.IxtadorCore.Util;
using ValbeLia.IxtadorCore.Xml;
using ValbeLia.Properties;
using IA.Common.GeneralHardware;
using IA.Common.GeneralHardware.Auxiliary;
using IA.Common.GeneralHardware.DeviceSync;
using log4net;
using Ixtador.Spirit.ClinicInformation.Interface;

namespace ValbeLia.AlviNo.Domain.Audiometers.Audiostar
{
    /// <summary>
    /// AudiostarAudiogramSource exposes instrument most recent session as an Xml session.
    /// </summary>
    public class AudiostarAudiogramSource : AudiogramSource, IDeviceConnection
    {
        #region Fields

        private static readonly Type ClassType = typeof(AudiostarAudiogramSource);
        private static readonly ILog Logger = LogManager.GetLogger(ClassType);
        private static readonly ShortText DefaultSerialNumber = new ShortText(Resources.UnknownSerialNumberValuePhrase);
        public const string PatientListFileName = "PatientList";
        public const string XmlFileName = "PatientList.xml";
        public const string CsvFileName = "PatientList.csv";
        /// <summary>
        /// Appended to the common application data folder. The leading and trailing backslashes let
        /// folder and file name be joined by plain concatenation.
        /// </summary>
        public const string PatientListPath = @"\ValbeLia\IXTADOR Instrument Service\PatientList\";

        /// <summary>
        /// Created once and kept for the object's lifetime; changes to its CurrentAudiostar drive
        /// all device binding below.
        /// </summary>
        private readonly AudiostarConnector audiostarConnector;
        /// <summary>
        /// The device currently bound, or null; GetPatient and CheckDateTime test it before any
        /// device call.
        /// </summary>
        private IGeneralHardware spiritHardware;
        private IDeviceSync deviceSync;
        private INotify audiostarNotify;
        private Version versionInfo;
        private bool updateDateTime;

        /// <summary>
        /// A clock difference under one minute in either direction is left alone.
        /// </summary>
        private readonly TimeSpan timeTolerance = new TimeSpan(0, 0, 1, 0);
        /// <summary>
        /// Fires hourly, and each tick calls CheckDateTime.
        /// </summary>
        private readonly System.Timers.Timer updateDateTimeTimer = new System.Timers.Timer(new TimeSpan(1, 0, 0).TotalMilliseconds);

        /// <summary>
        /// Created only after a failed refresh, and discarded in its own Elapsed handler.
        /// </summary>
        private System.Timers.Timer reconnectTimer;

        #endregion

        #region Constructor

        /// <summary>
        /// Creating the connector also starts its USB watcher, so a device arrival can bind a
        /// device even before Start is called.
        /// </summary>
        public AudiostarAudiogramSource()
        {
            audiostarConnector = new AudiostarConnector();
            audiostarConnector.PropertyChanged += OnAudiostarConnectorPropertyChangedEvent;
            updateDateTimeTimer.Elapsed += OnUpdateDateTimeTimerElapsed;
        }

        #endregion

        /// <summary>
        /// Holds the firmware version of the last bound device; it is not cleared when that device
        /// goes away.
        /// </summary>
        public Version AudioStarVersionInfo { get { return versionInfo; } }

        /// <summary>
        /// Indicates whether to update the Audiostar date and time.
        /// </summary>
        public bool UpdateDateTime
        {
            get { return updateDateTime; }
            // The timer only starts while a device is bound. Otherwise the connector change handler
            // starts it on connect, based on this flag.
            set
            {
                updateDateTime = value;
                if (updateDateTime && (spiritHardware != null))
                    updateDateTimeTimer.Start();
                else
                    updateDateTimeTimer.Stop();
            }
        }

        #region Private Methods

        /// <summary>
        /// Rebinds to whatever device the connector now reports. Subscriptions on the old device
        /// are removed first, so its events can no longer change this source.
        /// </summary>
        private void OnAudiostarConnectorPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            // Other connector property changes are ignored.
            if (e.PropertyName != AudiostarConnector.CurrentAudiostarPropertyName)
                return;

            if (spiritHardware != null)
            {
                if (deviceSync != null)
                {
                    try
                    {
                        // The source is disabled and the serial number blanked before the
                        // unsubscribe, so listeners see it disabled even if removing the handler
                        // throws.
                        IsEnabled = false;
                        SerialNumber = new ShortText("");

                        deviceSync.DataTransferEvent -= OnDeviceSyncDataTransferEvent;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message);
                    }
                    // Cleared whether or not the unsubscribe threw.
                    deviceSync = null;
                }
                if (audiostarNotify != null)
                {
                    audiostarNotify.PatientListRequested -= OnPatientListRequested;
                    audiostarNotify.SessionTransfer -= AudiostarNotifyOnSessionTransfer;
                    audiostarNotify = null;
                }
                spiritHardware = null;

            }

            // Null when the connector has dropped its device.
            spiritHardware = audiostarConnector.CurrentAudiostar;
            if (spiritHardware != null)
            {
                try
                {
                    deviceSync = spiritHardware.GetInterface<IDeviceSync>();
                    audiostarNotify = spiritHardware.GetInterface<INotify>();
                    IVersionInfo info = spiritHardware.GetInterface<IVersionInfo>();
                    versionInfo = info.FirmwareVersion;

                    if (deviceSync != null)
                    {
                        deviceSync.DataTransferEvent += OnDeviceSyncDataTransferEvent;

                        if (audiostarNotify != null && versionInfo >= new Version(1, 1))     // audiostarNotify.PatientListRequested not supported by firmware versions < 1.1
                        {
                            audiostarNotify.PatientListRequested += OnPatientListRequested;
                            audiostarNotify.SessionTransfer += AudiostarNotifyOnSessionTransfer;
                        }

                        // Instr serial number
                        IInstrument instrument = spiritHardware.GetInterface<IInstrument>();
                        // Falls back to the resource phrase when the device exposes no instrument
                        // interface.
                        SerialNumber = instrument == null ? DefaultSerialNumber : ShortText.CreateShortText(instrument.SerialNumber);
                        Logger.InfoFormat("AudioStar Pro Version: {0}.  Serial Number:  {1}", versionInfo, SerialNumber);
                        // Reached only when the sync interface was found, so a device without one
                        // stays disabled.
                        IsEnabled = true;
                    }
                    else
                        Logger.Error("Failed to obtain reference to the spirt hardware; spiritHardware.GetInterface<IDeviceSync>() returned a null reference.");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                // Runs even if an interface lookup threw, so the clock timer follows the flag
                // whenever a device object is present.
                if (updateDateTime)
                    updateDateTimeTimer.Start();
                else
                    updateDateTimeTimer.Stop();
            }
            else
            {
                // With no device, the last session is cleared, which notifies listeners, and clock
                // checks stop.
                MostRecentSession = null;
                updateDateTimeTimer.Stop();
            }
        }

        private void OnUpdateDateTimeTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckDateTime();
        }

        /// <summary>
        /// Compares the device clock with local time by absolute difference. A device 30 seconds
        /// behind is left alone; one 90 seconds ahead or behind is set to DateTime.Now. Any error,
        /// including a device with no clock interface, is logged and the tick ends.
        /// </summary>
        private void CheckDateTime()
        {
            if (spiritHardware == null || !updateDateTime)
                return;

            try
            {
                var realTimeClock = spiritHardware.GetInterface<IRealTimeClock>();
                var dt = realTimeClock.DateTime;
                if ((dt - DateTime.Now).Duration() >= timeTolerance)
                {
                    realTimeClock.DateTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// The device's archived session replaces MostRecentSession with its root element. With no
        /// archived session, MostRecentSession is left as it is.
        /// </summary>
        private void AudiostarNotifyOnSessionTransfer()
        {
            ISessionList sessionList = spiritHardware.GetInterface<ISessionList>();
            string archived = string.Empty;
            if (sessionList != null)
                archived = sessionList.ArchivedSession;
            if (string.IsNullOrEmpty(archived))
                return;

            using (var textReader = new StringReader(archived))
            using (XmlReader xmlReader = XmlReader.Create(textReader))
            {
                MostRecentSession = XDocument.Load(xmlReader).Root;
            }

        }
        #endregion //Private Methods

        #region Member Functions

        /// <summary>
        /// Sets the instrument type before connecting, so it is in place when the connector binds a
        /// device. This call can block for at least two seconds while the connector connects.
        /// </summary>
        public void Start()
        {
            InstrumentType = new ShortText(AudiometerType.Audiostar.ToString());
            audiostarConnector.Start();
        }

        /// <summary>
        /// Also stops the connector's USB watcher, not only the current connection.
        /// </summary>
        public void Stop()
        {
            IsEnabled = false;
            spiritHardware = null;
            deviceSync = null;
            audiostarConnector.Stop();
        }

        /// <summary>
        /// Unlike Stop, this leaves the connector's USB watcher running, so a later device arrival
        /// can reconnect.
        /// </summary>
        public void Disconnect()
        {
            IsEnabled = false;
            spiritHardware = null;
            deviceSync = null;
            audiostarConnector.DisconnectFromAudiostar();
        }

        /// <summary>
        /// Reads no session itself. It asks the device to raise its data transfer event, which
        /// OnDeviceSyncDataTransferEvent handles. Nothing happens while no sync interface is bound.
        /// </summary>
        public override void RefreshMostRecentSession()
        {
            if (deviceSync == null)
                return;

            try
            {
                deviceSync.NotifyDataTransferEvent();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                // A failed request schedules a reconnect on a timer with the default 100 ms
                // interval. Stop then tears down the connection and the USB watcher, and when the
                // timer fires, Start connects again.
                reconnectTimer = new System.Timers.Timer();
                reconnectTimer.Elapsed += reconnectTimer_Elapsed;
                reconnectTimer.Start();
                Stop();
            }
        }

        /// <summary>
        /// Stops the timer first because it repeats by default. It then reconnects through Start,
        /// which does not restart the USB watcher.
        /// </summary>
        void reconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            reconnectTimer.Stop();
            reconnectTimer = null;
            Start();
        }

        /// <summary>
        /// Returns an empty string, not null, when no sync interface is bound or no patient is
        /// found. Finding the patient can take seconds of retries in GetPatient.
        /// </summary>
        public override string GetCurrentXmlSession()
        {
            if (deviceSync == null)
                return string.Empty;

            Logger.Info("Get current session");

            IPatient patient = GetPatient();
            return patient == null ? "" : patient.CurrentXmlSession;
        }

        /// <summary>
        /// Same guards as GetCurrentXmlSession; with no patient it does nothing.
        /// </summary>
        public void ClearSession()
        {
            if (deviceSync == null) return;

            Logger.Info("Clear session");

            IPatient patient = GetPatient();
            if (patient != null)
                patient.ClearSession();
        }

        #endregion

        #region DeviceSync event handlers

        /// <summary>
        /// Treats the first entry of the patient's XML sessions as the most recent and replaces
        /// MostRecentSession with its root element. With no sessions, a null first entry or any
        /// failure, MostRecentSession stays unchanged, and failures are logged by message only.
        /// </summary>
        void OnDeviceSyncDataTransferEvent()
        {
            // log instr serial number for diagnostics
            StringReader tr = null;
            try
            {
                IInstrument instr = spiritHardware.GetInterface<IInstrument>();
                Logger.InfoFormat("Event from AudioStar:  {0}.", instr != null ? instr.SerialNumber : "No Insturmnet");

                IPatient patient = GetPatient();
                if (patient == null)
                    return;

                var enumerator = patient.XmlSessions.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    Logger.Warn("Missing sessions from device; patient has no sessions.");
                    return;
                }
                string session = enumerator.Current;

                if (session != null)
                {
                    tr = new StringReader(session);
                    using (XmlReader xmlReader = XmlReader.Create(tr))
                    {
                        MostRecentSession = XDocument.Load(xmlReader).Root;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                if (tr != null)
                    tr.Close();
            }
        }

        #endregion

        #region Helps

        /// <summary>
        /// Polls the device for a patient interface, sleeping 500 ms after each miss. The counter
        /// is compared before it is incremented, so values 0 to 3 continue and 4 gives up. That
        /// makes five attempts and about 2.5 seconds of sleeping before null, all on the calling
        /// thread.
        /// </summary>
        private IPatient GetPatient()
        {
            int ctr = 0;
            if (spiritHardware == null)
            {
                Logger.Warn("Spirit hardware is null.");
                return null;
            }

            for (;;)
            {
                var patient = spiritHardware.GetInterface<IPatient>();
                if (patient != null)
                    return patient;

                // log instr serial number for diagnostics
                Logger.InfoFormat("Devices:  {0}", spiritHardware.DetectedHardware);
                IInstrument instr = spiritHardware.GetInterface<IInstrument>();
                Logger.InfoFormat("Testing for AudioStar:  {0}.", instr != null ? instr.SerialNumber : "No Insturmnet");
                System.Threading.Thread.Sleep(500);

                if (ctr++ > 3)
                {
                    Logger.Warn("Missing patient from device; spirithardware.GetInterface<IPatient> did not return a patient.");
                    return null;
                }
            }
        }

        /// <summary>
        /// The file work runs on its own named thread, so the device notification returns at once.
        /// </summary>
        void OnPatientListRequested()
        {
            var patientListThread = new System.Threading.Thread(GetPatientListFile) { Name = "Patient List Request" };
            patientListThread.Start();
        }

        /// <summary>
        /// Returns whether the list was handed to the device.
        /// </summary>
        private bool SetPatientList(string patientXml)
        {
            if (deviceSync == null) return false;

            var patientList = spiritHardware.GetInterface<IPatientList>();
            if (patientList != null)
            {
                patientList.SavePatientList(patientXml);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for PatientList.xml, then PatientList.csv, and XML wins when both exist. With
        /// neither, or when validation fails, an empty list is sent. A valid list is sent as XML
        /// text, and its file is deleted only if the device took it, so an undelivered list stays
        /// for the next request.
        /// </summary>
        private void GetPatientListFile()
        {
            try
            {
                var doc = new XmlDocument();

                var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + PatientListPath;
                // A missing folder yields no files rather than an exception. Only names starting
                // with PatientList. and ending in .xml or .csv, in any case, are kept.
                var files = !Directory.Exists(folder) ? Enumerable.Empty<string>() : Directory.EnumerateFiles(folder, PatientListFileName + ".*").Where(s => (s.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)));
                var filename = string.Empty;
                // Full paths are compared ignoring case; this matches because EnumerateFiles
                // returns paths built from the same folder string.
                if (files.Contains(folder + XmlFileName, StringComparer.InvariantCultureIgnoreCase))
                {
                    filename = folder + XmlFileName;
                    doc.Load(filename);
                }
                else if (files.Contains(folder + CsvFileName, StringComparer.InvariantCultureIgnoreCase))
                {
                    filename = folder + CsvFileName;
                    doc = CsvToXml(filename);
                }
                else
                {
                    SetPatientList(string.Empty);
                    return;
                }


                // A non-null result is the validation error, which is logged as a warning.
                var ex = XmlPatientList.ValidatePatientList(doc);
                if (ex != null)
                {
                    Logger.Warn(ex);
                    SetPatientList(string.Empty);
                }
                else if (SetPatientList(doc.InnerXml))
                {
                    File.Delete(filename);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a CSV row with too few fields, ends here with only a log
                // entry.
                Logger.Error("Patient List Failed");
                Logger.Error(e);
            }
        }

        /// <summary>
        /// The first line is taken as column headers. Every other line is split at each comma, so a
        /// field containing a comma shifts the later columns.
        /// </summary>
        private XmlDocument CsvToXml(string filename)
        {
            var pl = new XmlPatientList();
            var lines = File.ReadAllLines(filename);
            for (int i = 1; i < lines.Count(); i++)     // start at 1 (skip column headers)
            {
                pl.AddPatient(CreatePatientDemographics(lines[i].Split(',')));
            }
            return pl.Serialize();
        }

        /// <summary>
        /// Expects at least seven fields in this order: id, identifier, first, last and middle
        /// name, gender, birth date; fewer fields throw IndexOutOfRangeException. An id that is not
        /// a Guid gets a default Guid.
        /// </summary>
        private PatientDemographics CreatePatientDemographics(string[] fields)
        {
            Guid id;
            PatientDemographics pd = new PatientDemographics 
            { 
                EntityId = Guid.TryParse(fields[0], out id) ? id : new Guid(),
                Identifier = new ShortText(fields[1]), 
                FirstName = new ShortText(fields[2]), 
                LastName = new ShortText(fields[3]), 
                MiddleName = new ShortText(fields[4]) 
            };

            int g;
            // For numbers, 1 gives Male, 2 gives Female, and any other number leaves Gender at its
            // default. Non-numeric text goes to Enumeration<Gender>.Convert.
            if (int.TryParse(fields[5], out g))
            {
                switch (g)
                {
                    case 1: pd.Gender = Gender.Male; break;
                    case 2: pd.Gender = Gender.Female; break;
                }
            } 
            else
                pd.Gender = Enumeration<Gender>.Convert(fields[5]);

            DateTime dt;
            // Parsed with invariant culture, so 1980-05-17 reads the same on any machine. Text
            // that fails to parse leaves DateTime.MinValue.
            DateTime.TryParse(fields[6], CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
            pd.Birthdate = dt;

            return pd;
        }

        #endregion
    }
}
