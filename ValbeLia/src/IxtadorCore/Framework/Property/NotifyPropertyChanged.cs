using System;
using System.ComponentModel;

namespace ValbeLia.IxtadorCore.Framework.Property
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChangedEvent(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A value whose owner is told, by the property's name, each time it is set.
    /// </summary>
    public class Property<T>
    {
        private readonly string name;
        private readonly Action<string> onPropertyChanged;
        private T value;

        internal Property(string name, Action<string> onPropertyChanged, T defaultValue)
        {
            this.name = name;
            this.onPropertyChanged = onPropertyChanged;
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                onPropertyChanged(name);
            }
        }
    }

    /// <summary>
    /// Creates the properties of a TOwner, each reporting its changes to the owner's handler.
    /// </summary>
    public class PropertyFactory<TOwner>
    {
        private readonly Action<string> onPropertyChanged;

        public PropertyFactory(Action<string> onPropertyChanged)
        {
            this.onPropertyChanged = onPropertyChanged;
        }

        public void CreateProperty<T>(string name, out Property<T> property, T defaultValue = default(T))
        {
            property = new Property<T>(name, onPropertyChanged, defaultValue);
        }
    }
}
