/*
 * Base class for view models. It raises PropertyChanged through a no-op default handler, so
 * OnPropertyChanged needs no null check. It also registers each command binding class-wide with
 * CommandManager and keeps the same binding in CommandBindings for a view to attach.
 */
namespace ValbeLia.GalvoTor.Framework
{
    using System;
    using System.ComponentModel;
    using System.Windows.Input;

    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = (sender, e) =>
        {
        };
        public CommandBindingCollection CommandBindings { get { return commandBindings; } }
        protected void RegisterClassCommandBinding(Type type, ICommand command, ExecutedRoutedEventHandler executedRoutedEventHandler, CanExecuteRoutedEventHandler canExecuteRoutedEventHandler = null)
        {
            // The two-argument constructor is used when no CanExecute handler is given.
            var commandBinding = canExecuteRoutedEventHandler == null ? new CommandBinding(command, executedRoutedEventHandler) : new CommandBinding(command, executedRoutedEventHandler, canExecuteRoutedEventHandler);
            CommandManager.RegisterClassCommandBinding(type, commandBinding);
            commandBindings.Add(commandBinding);
        }
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        private readonly CommandBindingCollection commandBindings = new CommandBindingCollection();
    }

}
