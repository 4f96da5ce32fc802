using System.ComponentModel;
using System.Xml.Linq;

namespace ValbeLia.AlviNo.Domain.Audiometers.Audiostar
{
    /// <summary>
    /// A source of audiograms: the most recent session of an instrument, with change notification.
    /// </summary>
    public interface IAudiogramSource : INotifyPropertyChanged
    {
        XElement MostRecentSession { get; }
        bool IsEnabled { get; }
        void RefreshMostRecentSession();
    }

    /// <summary>
    /// A device connection that can be dropped and made again.
    /// </summary>
    public interface IDeviceConnection
    {
        void Start();
        void Disconnect();
    }
}
