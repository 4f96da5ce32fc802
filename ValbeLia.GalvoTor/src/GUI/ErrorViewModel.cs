/*
 * View model for the error window. Its Ok command, bound through RegisterClassCommandBinding,
 * raises Close. Close starts with an empty handler, so it can be raised without a null check.
 * ErrorMessagePhrase holds the text to show.
 */
namespace ValbeLia.GalvoTor.GUI
{
    using System;
    using System.Windows.Input;

    using ValbeLia.GalvoTor.Framework;

    public class ErrorViewModel : ViewModel
    {
        public static readonly RoutedUICommand OkCommand = new RoutedUICommand(Properties.Resources.OkPhrase, "Ok", typeof(ErrorViewModel));

        public ErrorViewModel()
        {
            this.RegisterClassCommandBinding(typeof(ErrorViewModel), OkCommand, this.OkExecuted);
        }

        public event Action Close = () =>
        {
        };

        public string ErrorMessagePhrase { get; set; }

        private void OkExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }
    }
}
