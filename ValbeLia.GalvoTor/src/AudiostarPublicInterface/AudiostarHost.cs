/*
 * Wraps an audiogram source in a named-pipe service that is created on Open and shut down on
 * Close. Between those calls it forwards the service's connection-changed notifications to its own
 * subscribers.
 */
namespace ValbeLia.GalvoTor.AudiostarPublicInterface
{
    using System;

    using ValbeLia.AlviNo.Domain.Audiometers.Audiostar;

    public class AudiostarHost
    {
        private readonly AudiostarAudiogramSource audiogramSourceData;
        private PublicInterfaceService publicInterfaceService;

        public AudiostarHost(AudiostarAudiogramSource audiogramSource)
        {
            audiogramSourceData = audiogramSource;
        }

        public event Action<bool> DeviceConnectionChanged = (connected) =>
        {
        };

        public void Open()
        {
            publicInterfaceService = new PublicInterfaceService(audiogramSourceData);
            publicInterfaceService.DeviceConnectionChanged += OnDeviceConnectionChanged;
        }

        private void OnDeviceConnectionChanged(bool connected)
        {
            // Passes on the source's current IsEnabled value instead of the argument that was
            // received.
            DeviceConnectionChanged(audiogramSourceData.IsEnabled);
        }

        public void Close()
        {
            // Open must run first, because publicInterfaceService stays null until then and Close
            // would throw.
            publicInterfaceService.Close();
            publicInterfaceService.DeviceConnectionChanged -= OnDeviceConnectionChanged;
        }
    }
}
