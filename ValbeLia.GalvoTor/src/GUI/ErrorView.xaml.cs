/*
 * Error window whose RequestBringToFront can be called from any thread: it runs Activate on the
 * window's dispatcher thread and waits until that has finished.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ValbeLia.GalvoTor.GUI
{
    public partial class ErrorView : Window
    {
        public ErrorView()
        {
            this.InitializeComponent();
        }

        public void RequestBringToFront()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(BringToFront));
        }

        private void BringToFront()
        {
            this.Activate();
        }
    }
}
