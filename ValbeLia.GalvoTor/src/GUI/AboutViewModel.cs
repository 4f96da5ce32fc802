namespace ValbeLia.GalvoTor.GUI
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;

    using ValbeLia.GalvoTor.Framework;

    public class AboutViewModel : ViewModel
    {

        public static readonly RoutedUICommand OkCommand = new RoutedUICommand(Properties.Resources.OkPhrase, "Ok", typeof(SerialSettingsViewModel));
        private static readonly string copyrightPhrase;
        /// <summary>
        /// This field is static, so its value carries over between instances. Only the instance
        /// whose setter ran raises PropertyChanged.
        /// </summary>
        private static bool autoUpdateDateTime;

        public AboutViewModel()
        {
            this.RegisterClassCommandBinding(typeof(AboutViewModel), OkCommand, this.OkExecuted);
        }

        public event Action Close = () =>
        {
        };
        public string Ixtador61ComPort { get; set; }

        public string DeviceConnected { get; set; }

        public string DeviceFirmwareVersion { get; set; }

        public string VersionError
        {
            get; set;
        }

        public string VersionPhrase
        {
            get { return string.Format("{0}:  {1}", Properties.Resources.VersionPhrase, Assembly.GetExecutingAssembly().GetName().Version); }
        }

        public string CopyrightPhrase
        {
            get { return copyrightPhrase; }
        }

        public string Ixtador61DataPortPhrase
        {
            // A null port shows the "unable to open serial port" resource text in place of a port
            // name.
            get { return string.Format("{0}  {1}", Properties.Resources.DataPortPhrase, Ixtador61ComPort != null ? Ixtador61ComPort : Properties.Resources.UnableToOpenSerialPortPhrase); }
        }

        public string AudioStarConnectionPhrase
        {
            // An empty DeviceConnected is returned unchanged as an empty phrase. A null value is
            // not equal to string.Empty, so it produces the full phrase with a blank device name.
            get { return DeviceConnected != string.Empty ? string.Format("{0} {1} Version {2}", Properties.Resources.DeviceConnectionPhrase, DeviceConnected, DeviceFirmwareVersion) : DeviceConnected; }
        }

        public string AudioStarVersionErrorPhrase
        {
            get { return VersionError; }
        }
        
        public static BitmapFrame WindowIcon { get; private set; }

        public bool AutoUpdateDateTime
        {
            get { return autoUpdateDateTime; }
            set
            {
                // Setting the same value does nothing and raises no notification.
                if (autoUpdateDateTime == value) return;
                autoUpdateDateTime = value;
                OnPropertyChanged("AutoUpdateDateTime");
            }
        }
        static AboutViewModel()
        {
            var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (attributes != null)
            {
                copyrightPhrase = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }

            var icon = Properties.Resources.IXTADOR_Icon_Satellite;
            // The icon is written to a memory stream so WPF can decode it into a BitmapFrame. That
            // frame is shared by every instance through WindowIcon.
            var ms = new MemoryStream();
            icon.Save(ms);
            WindowIcon = BitmapFrame.Create(ms);
        }

        private void OkExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Close has a no-op default handler, so pressing Ok is harmless even when nothing is
            // subscribed.
            Close();
        }
    }

}
