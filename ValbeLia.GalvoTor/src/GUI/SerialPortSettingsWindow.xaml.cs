/*
 * Code-behind for the serial port settings dialog: it loads its XAML and lets other threads bring
 * the window to the front.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ValbeLia.GalvoTor.GUI
{
    public partial class SerialPortSettingsWindow : Window
    {
        public SerialPortSettingsWindow()
        {
            this.InitializeComponent();
        }

        public void RequestBringToFront()
        {
            // Invoke blocks the caller until Activate has run on the window's own dispatcher
            // thread.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(BringToFront));
        }

        private void BringToFront()
        {
            this.Activate();
        }
    }
}
