/*
 * Backs the serial port settings dialog. It carries the data port flags, the chosen port and a
 * fixed list of port names. Its two routed commands are bound at class level, and their handlers
 * raise the Save and Cancel actions. The owner subscribes to those actions and copies the view
 * model's state into the configuration and the connector. The view model holds no persistence
 * logic of its own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ValbeLia.GalvoTor.Framework;

namespace ValbeLia.GalvoTor.GUI
{
    public class SerialSettingsViewModel : ViewModel
    {
        #region Fields

        private string currentSerialPort;
        /// <summary>
        /// Starting from an empty delegate lets save() be called safely before any subscriber is
        /// added, and after every subscriber has been removed.
        /// </summary>
        private Action save = () => { };
        private Action cancel = () => { };
        private readonly List<string> serialPorts = new List<string>();

        #endregion

        /// <summary>
        /// Custom accessors put subscribers into the private delegate that OkExecuted invokes.
        /// </summary>
        public event Action Save
        {
            add { save += value; }
            remove { save -= value; }
        }

        public event Action Cancel
        {
            add { cancel += value; }
            remove { cancel -= value; }
        }

        public SerialSettingsViewModel()
        {
            var memStream = new System.IO.MemoryStream();
            // The icon resource is written into a memory stream, and that stream is decoded into
            // the frame that the window binds to.
            ValbeLia.Properties.Resources.IXTADOR_Icon_Satellite.Save(memStream);
            // WindowIcon is static, so every new instance replaces the icon shared by all
            // instances.
            WindowIcon = BitmapFrame.Create(memStream);

            RegisterClassCommandBinding(typeof(SerialSettingsViewModel), OkCommand, OkExecuted);
            RegisterClassCommandBinding(typeof(SerialSettingsViewModel), CancelCommand, CancelExecuted);

            // The port numbers start at 4, and the loop stops once the list holds ten entries, so
            // the list is COM4 through COM13.
            var port = 4;
            while (serialPorts.Count < 10)
            {
                serialPorts.Add(String.Format("COM{0}", port++));
            }
        }

        #region Commands

        public static readonly RoutedUICommand OkCommand = new RoutedUICommand("Save", "Save", typeof(SerialSettingsViewModel));
        public static readonly RoutedUICommand CancelCommand = new RoutedUICommand("Close", "Close", typeof(SerialSettingsViewModel));

        #endregion Commands

        #region Properties

        public static BitmapFrame WindowIcon { get; private set; }

        /// <summary>
        /// This property raises no change notification, so a view bound to it picks up a new value
        /// only when it reads the property again.
        /// </summary>
        public bool EnableDataPort { get; set; }

        public bool SetManually { get; set; }

        public IEnumerable<string> SerialPorts { get { return serialPorts; } }

        public string CurrentSerialPort
        {
            get { return currentSerialPort; }
            set
            {
                currentSerialPort = value;
                // Only this property notifies the view when it changes. The owner sets it before
                // showing the dialog so that the selection appears.
                OnPropertyChanged("CurrentSerialPort");
            }
        }

        #endregion

        #region Command Handlers

        private void OkExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            save();
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            cancel();
        }
        #endregion
    }
}
