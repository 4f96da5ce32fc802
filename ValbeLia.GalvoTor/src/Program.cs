/*
 * Runs a tray-only application that bridges an Audiostar device to local clients. Main refuses to
 * run a second copy, loads the configuration, opens the instrument pipe service, builds the tray
 * icon, and starts the device host. A background thread opens the serial data port facade. Every
 * piece of state is a static field, shared by the UI thread, the data port thread and the
 * error-dialog threads. Dialogs are opened from the tray menu and block in ShowDialog until their
 * view model raises Close. Saving the serial settings tears down the facade and starts it again
 * from the saved settings.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

using ValbeLia.GalvoTor.GUI;
using ValbeLia.GalvoTor.InstrumentServicePublicInterface;
using ValbeLia.AlviNo.Domain.Audiometers.Audiostar;
using ValbeLia.GalvoTor.AudiostarPublicInterface;

using log4net;

namespace ValbeLia.GalvoTor
{
    static class Program
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// A single view model is reused every time the settings dialog opens, so its flags keep
        /// their values between openings, and Cancel has to restore them by hand.
        /// </summary>
        private static readonly SerialSettingsViewModel serialSettingsViewModel = new SerialSettingsViewModel();

        /// <summary>
        /// This path is added to the CommonApplicationData folder path, so it has to start with a
        /// separator.
        /// </summary>
        private const string ConfigurationPath = @"\ValbeLia\GalvoTor\Configuration.xml";

        /// <summary>
        /// The mutex is created already owned. In the first process it is held from type
        /// initialisation onward. In a second process the name already exists, so that process does
        /// not get ownership.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(true, "{DAF53CEE-9DA7-43D4-92B5-31E05EC510C1}");

        private static FacadeConnector facadeConnector;
        private static Ixtador61Facade ixtador61Facade;
        private static AudiostarAudiogramSource audiostarAudiogramSource;
        private static AudiostarHost audiostarHost;
        private static InstrumentServiceService instrumentServiceService;

        /// <summary>
        /// This is null when no port was created, and again right after a settings save. The tray
        /// text leaves out the data port phrase while it is null.
        /// </summary>
        private static string comPortIXTADOR61;

        private static NotifyIcon notifyIcon;

        private static AboutWindow aboutWindow;
        private static SerialPortSettingsWindow serialPortSettingsWindow;
        private static ErrorView errorView;

        /// <summary>
        /// The SetManually value captured when the settings dialog opens, so that Cancel can put it
        /// back.
        /// </summary>
        private static bool previousSetSerialManually;

        private static string configurationPath;

        private static Configuration configuration;

        [STAThread]
        static void Main()
        {
            Logger.Info(@"Starting...");
            Logger.InfoFormat(Environment.OSVersion.ToString());

            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(currentAssembly.Location);
            Logger.InfoFormat(@"Instrument Service Version {0}", fvi.FileVersion);

            // The zero timeout makes this a try-once check. The first instance already owns the
            // mutex and succeeds, while a second instance fails and leaves at once.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.Exit();
                // Returning before Application.Run means no message loop starts, so Main ends
                // here.
                return;
            }

            configurationPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + ConfigurationPath;
            configuration = Configuration.Load(configurationPath);

            instrumentServiceService = new InstrumentServiceService();

            // The icon has to exist before Start, because the data port thread and the device
            // events both write its text.
            notifyIcon = new NotifyIcon { Icon = ValbeLia.Properties.Resources.IXTADOR_Icon_Satellite, Visible = true };
            var menuItems = new ContextMenu();
            menuItems.MenuItems.Add(ValbeLia.Properties.Resources.AboutPhrase, About_Click);
            menuItems.MenuItems.Add(ValbeLia.Properties.Resources.SerialPortSettingsPhrase, SerialSettings_Click);
            menuItems.MenuItems.Add(ValbeLia.Properties.Resources.ClosePhrase, Close_Click);
            // Start launches the data port thread. That thread can update the tray text and
            // SetManually while Main is still running the remaining steps.
            Start();
            notifyIcon.ContextMenu = menuItems;
            UpdateNotificationText();

            // Only EnableDataPort is seeded here. SetManually is filled in by StartIxtador61Facade
            // once the connector has started.
            serialSettingsViewModel.EnableDataPort = configuration.EnableIxtador61DataPort;
            serialSettingsViewModel.Cancel += OnSerialSettingsCancel;
            serialSettingsViewModel.Save += OnSerialSettingsSave;

            // The loop runs with no main form, and it ends only when Close_Click calls
            // Application.Exit.
            Application.Run();
        }


        private static void Start()
        {
            audiostarAudiogramSource = new AudiostarAudiogramSource { UpdateDateTime = configuration.AutoUpdateDateTime };
            audiostarHost = new AudiostarHost(audiostarAudiogramSource);
            // The handler is attached before Open so that connection changes raised once the host
            // is open are seen.
            audiostarHost.DeviceConnectionChanged += OnDeviceConnectionChanged;
            audiostarHost.Open();
            audiostarAudiogramSource.Start();

            // The facade starts on its own thread, so Main can go on to the message loop without
            // waiting for the serial port.
            var dataportThread = new Thread(StartIxtador61Facade) { Name = "Dataport" };
            dataportThread.Start();
        }

        /// <summary>
        /// Shuts things down in this order: the device host, the audiogram source, the About
        /// dialog, then the facade. The facade part sits in a catch-all block, so any exception
        /// there ends the teardown without being reported. When the data port was never started,
        /// ixtador61Facade is null, so reading its Stream throws. In that case the later
        /// assignments are skipped.
        /// </summary>
        private static void Stop()
        {
            if (audiostarHost != null)
            {
                audiostarHost.Close();
            }
            audiostarHost = null;

            if (audiostarAudiogramSource != null)
            {
                audiostarAudiogramSource.Stop();
            }

            instrumentServiceService = null;

            if (aboutWindow != null)
            {
                aboutWindow.Close();
            }

            try
            {
                if (facadeConnector != null)
                {
                    facadeConnector.Dispose();
                }
                facadeConnector = null;
                ixtador61Facade.Stream.Close();
                ixtador61Facade.Stream = null;
                ixtador61Facade = null;
                audiostarAudiogramSource = null;
            }
            catch { }
        }

        /// <summary>
        /// Runs on the Dataport thread at startup and on the UI thread after a settings save. When
        /// the data port is disabled, it returns early and leaves facadeConnector null, which the
        /// settings handlers check for.
        /// </summary>
        private static void StartIxtador61Facade()
        {
            if (!configuration.EnableIxtador61DataPort)
            {
                return;
            }

            facadeConnector = new FacadeConnector();
            facadeConnector.Start();
            ixtador61Facade = new Ixtador61Facade { Stream = facadeConnector.FacadeStream, AudiogramSource = audiostarAudiogramSource };
            // A null COMPortCreated means the connector did not create a port, and that case leads
            // to the error dialog below.
            comPortIXTADOR61 = facadeConnector.COMPortCreated;

            if (comPortIXTADOR61 == null)
            {
                var errorThread = new Thread(ShowError) { Name = @"Ixtador61Facade" };
                // WPF windows need an STA thread, and the Dataport thread is not set up as STA, so
                // the error dialog gets its own STA thread with its own dispatcher.
                errorThread.SetApartmentState(ApartmentState.STA);
                errorThread.Start();
            }

            // This value is copied from the connector after it starts. SerialSettings_Click later
            // captures it as the value for Cancel to restore.
            serialSettingsViewModel.SetManually = facadeConnector.ManualSetSerialPort;

            UpdateNotificationText();

            // The balloon appears here only when no device is enabled, so at startup it can only
            // show the not-connected phrase. The connected case is shown by
            // OnDeviceConnectionChanged.
            if (!audiostarAudiogramSource.IsEnabled)
            {
                UpdateBalloonTipText();
            }
        }

        private static void OnDeviceConnectionChanged(bool connected)
        {
            // Only firmware 1.1 is accepted. For example, 1.2 or 2.1 opens the version error on
            // its own STA thread, and in that branch the tray text and balloon are not updated.
            if (audiostarAudiogramSource.IsEnabled &&
                    ((audiostarAudiogramSource.AudioStarVersionInfo.Major != 1) || (audiostarAudiogramSource.AudioStarVersionInfo.Minor != 1)))
            {
                var errorThread = new Thread(ShowVersionError) { Name = @"AudioStar Version Error" };
                errorThread.SetApartmentState(ApartmentState.STA);
                errorThread.Start();
            }
            else
            {
                UpdateNotificationText();
                UpdateBalloonTipText();
            }
        }

        /// <summary>
        /// ShowDialog blocks this handler until the dialog closes, and aboutWindow stays non-null
        /// for that whole time. A second click that arrives through the dialog's message loop
        /// therefore brings the dialog to the front instead of opening another one.
        /// </summary>
        private static void About_Click(object sender, EventArgs e)
        {
            if (aboutWindow == null)
            {
                var aboutViewModel = new AboutViewModel
                                                   {
                                                       Ixtador61ComPort = comPortIXTADOR61,
                                                       DeviceFirmwareVersion = (audiostarAudiogramSource.AudioStarVersionInfo != null) ? audiostarAudiogramSource.AudioStarVersionInfo.ToString() : String.Empty,
                                                       DeviceConnected = (audiostarAudiogramSource.IsEnabled ? (string)audiostarAudiogramSource.InstrumentType : String.Empty),
                                                       AutoUpdateDateTime = configuration.AutoUpdateDateTime
                                                   };
                // This uses the same 1.1 rule as OnDeviceConnectionChanged. Here it depends only
                // on a version being known, not on the device being enabled.
                if ((audiostarAudiogramSource.AudioStarVersionInfo != null) &&
                    ((audiostarAudiogramSource.AudioStarVersionInfo.Major != 1) || (audiostarAudiogramSource.AudioStarVersionInfo.Minor != 1)))
                {
                    aboutViewModel.VersionError = String.Format("{0} {1} {2}", ValbeLia.Properties.Resources.InvalidAudioStarVersionPhrase, ValbeLia.Properties.Resources.VersionPhrase, audiostarAudiogramSource.AudioStarVersionInfo);
                }
                else
                {
                    aboutViewModel.VersionError = String.Empty;
                }
                aboutViewModel.Close += aboutViewModel_Close;

                aboutWindow = new AboutWindow { DataContext = aboutViewModel };
                // The view model's command bindings are copied onto the window so that its
                // commands are handled in this window.
                aboutWindow.CommandBindings.AddRange(aboutViewModel.CommandBindings);
                // This lets the WPF window receive keyboard input while it is hosted by the
                // Windows Forms message loop.
                ElementHost.EnableModelessKeyboardInterop(aboutWindow);
                aboutWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                aboutViewModel.PropertyChanged += OnAboutWindowPropertyChanged;
                aboutWindow.ShowDialog();
                // The view model is new each time, and the handler is detached once the dialog
                // returns, so no closed dialog keeps writing to the configuration.
                aboutViewModel.PropertyChanged -= OnAboutWindowPropertyChanged;
                aboutWindow = null;
            }
            else
            {
                aboutWindow.RequestBringToFront();
            }
        }

        private static void aboutViewModel_Close()
        {
            aboutWindow.Close();
        }

        /// <summary>
        /// Every property change, whatever its name, copies AutoUpdateDateTime into the live source
        /// and the configuration, and then saves the configuration to disk.
        /// </summary>
        private static void OnAboutWindowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var aboutViewModel = sender as AboutViewModel;

            if (aboutViewModel == null)
            {
                return;
            }

            audiostarAudiogramSource.UpdateDateTime = aboutViewModel.AutoUpdateDateTime;

            configuration.AutoUpdateDateTime = aboutViewModel.AutoUpdateDateTime;
            configuration.Save();
        }

        private static void SerialSettings_Click(object sender, EventArgs e)
        {
            // The current value is captured before the dialog opens, so Cancel can undo any
            // SetManually edits.
            previousSetSerialManually = serialSettingsViewModel.SetManually;

            if (serialPortSettingsWindow == null)
            {
                if (facadeConnector != null)
                {
                    // The port that was actually created is preferred, and the saved port is used
                    // only when none was created. Without a connector, the last selection is kept.
                    serialSettingsViewModel.CurrentSerialPort = facadeConnector.COMPortCreated ?? facadeConnector.SavedPort;
                }
                serialPortSettingsWindow = new SerialPortSettingsWindow { DataContext = serialSettingsViewModel };
                serialPortSettingsWindow.CommandBindings.AddRange(serialSettingsViewModel.CommandBindings);
                ElementHost.EnableModelessKeyboardInterop(serialPortSettingsWindow);
                serialPortSettingsWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                serialPortSettingsWindow.ShowDialog();
                serialPortSettingsWindow = null;
            }
            else
            {
                serialPortSettingsWindow.RequestBringToFront();
            }
        }

        /// <summary>
        /// Cancel reloads EnableDataPort from the configuration and SetManually from the captured
        /// value. CurrentSerialPort keeps whatever was last selected.
        /// </summary>
        private static void OnSerialSettingsCancel()
        {
            serialSettingsViewModel.EnableDataPort = configuration.EnableIxtador61DataPort;
            serialSettingsViewModel.SetManually = previousSetSerialManually;
            // Closing the window makes ShowDialog in SerialSettings_Click return, and that handler
            // then clears serialPortSettingsWindow.
            serialPortSettingsWindow.Close();
        }

        /// <summary>
        /// Saves the data port flag, then closes the dialog. The manual port choice is passed to
        /// the old connector before it is disposed. When there was no connector, because the data
        /// port was disabled, that choice is not passed anywhere.
        /// </summary>
        private static void OnSerialSettingsSave()
        {
            configuration.EnableIxtador61DataPort = serialSettingsViewModel.EnableDataPort;
            configuration.Save();
            serialPortSettingsWindow.Close();
            if (facadeConnector != null)
            {
                facadeConnector.SetManualSerialPortSettings(serialSettingsViewModel.SetManually, serialSettingsViewModel.CurrentSerialPort);
                facadeConnector.Dispose();
            }
            facadeConnector = null;
            ixtador61Facade = null;
            // Clearing the port name makes the tray text drop the data port line on its next
            // update.
            comPortIXTADOR61 = null;

            if (configuration.EnableIxtador61DataPort)
            {
                // comPortIXTADOR61 was just cleared, so this test always holds and an enabled data
                // port always restarts. That restart runs on the UI thread.
                if ((comPortIXTADOR61 == null) || ((serialSettingsViewModel.SetManually) && (serialSettingsViewModel.CurrentSerialPort != comPortIXTADOR61)))
                {
                    StartIxtador61Facade();
                }
            }
        }

        private static void Close_Click(object sender, EventArgs e)
        {
            Logger.Debug(@"...Shutting down");
            // The handlers are detached so that the shared view model no longer calls into Program
            // during shutdown.
            serialSettingsViewModel.Cancel -= OnSerialSettingsCancel;
            serialSettingsViewModel.Save -= OnSerialSettingsSave;
            // Disposing the icon removes it from the tray before the remaining teardown runs.
            notifyIcon.Dispose();
            Stop();
            // Exit ends the message loop started by Application.Run, and Main then returns.
            Application.Exit();
        }

        private static void errorViewModel_Close()
        {
            errorView.Close();
        }

        /// <summary>
        /// Runs on its own STA thread. ShowDialog runs that thread's message loop until the dialog
        /// closes. errorView is shared with ShowVersionError, so while either dialog is open, a new
        /// error brings the existing one to the front.
        /// </summary>
        private static void ShowError()
        {
            if (errorView == null)
            {
                var errorViewModel = new ErrorViewModel();
                // The message names SavedPort, the port the connector tried to use from saved
                // settings.
                errorViewModel.ErrorMessagePhrase = String.Format("{0} {1}", ValbeLia.Properties.Resources.UnableToOpenSerialPortPhrase, facadeConnector.SavedPort);
                errorViewModel.Close += errorViewModel_Close;
                errorView = new ErrorView { DataContext = errorViewModel };
                errorView.CommandBindings.AddRange(errorViewModel.CommandBindings);
                ElementHost.EnableModelessKeyboardInterop(errorView);
                errorView.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                errorView.ShowDialog();
                errorView = null;
            }
            else
            {
                errorView.RequestBringToFront();
            }
        }

        private static void ShowVersionError()
        {
            if (errorView == null)
            {
                var errorViewModel = new ErrorViewModel();
                // The message includes the device's reported firmware version after the
                // invalid-version phrase.
                errorViewModel.ErrorMessagePhrase = String.Format("{0} {1}", ValbeLia.Properties.Resources.InvalidAudioStarVersionPhrase, audiostarAudiogramSource.AudioStarVersionInfo);
                errorViewModel.Close += errorViewModel_Close;
                errorView = new ErrorView { DataContext = errorViewModel };
                errorView.CommandBindings.AddRange(errorViewModel.CommandBindings);
                ElementHost.EnableModelessKeyboardInterop(errorView);
                errorView.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                errorView.ShowDialog();
                errorView = null;
            }
            else
            {
                errorView.RequestBringToFront();
            }
        }

        private static void UpdateBalloonTipText()
        {
            // IsEnabled picks the phrase. For example, when it is false, the balloon reads the
            // not-connected phrase.
            notifyIcon.BalloonTipText = audiostarAudiogramSource.IsEnabled
                                            ? ValbeLia.Properties.Resources.ConnectedPhrase
                                            : ValbeLia.Properties.Resources.NotConnectedPhrase;

            // The timeout is given in milliseconds, so it asks for ten seconds.
            notifyIcon.ShowBalloonTip(10000);
        }

        private static void UpdateNotificationText()
        {
            // The text has three lines. With port COM5, the middle line is the data port phrase
            // followed by " COM5". With a null port, the middle line is a single space. The last
            // line is empty when no device is enabled.
            notifyIcon.Text = String.Format("{0}\n{1} {2}\n{3}",
                                            ValbeLia.Properties.Resources.IxtadorInstrumentPhrase,
                                            comPortIXTADOR61 != null ? ValbeLia.Properties.Resources.DataPortPhrase : String.Empty,
                                            comPortIXTADOR61,
                                            audiostarAudiogramSource.IsEnabled ? (string)audiostarAudiogramSource.InstrumentType : String.Empty);
        }
    }
}
