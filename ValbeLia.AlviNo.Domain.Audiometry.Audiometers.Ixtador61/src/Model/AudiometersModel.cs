using System;
using System.IO.Ports;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Model
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
    }

    public delegate void InstrumentConnectionHandler(ConnectionStatus connectionStatus);

    /// <summary>
    /// Receives each test battery an instrument sends, with the instrument's description.
    /// </summary>
    public delegate void AudiometerTestBatteryChangeHandler(string description, TestBatteryDataMessage testBattery);

    /// <summary>
    /// Offers serial ports to the drivers registered with it. The caller implements it: it opens
    /// ports with the registered settings and offers each to the driver, which answers true when
    /// it keeps the port.
    /// </summary>
    public interface IComPortManager
    {
        void Register(string name, Func<SerialPort, bool> offer, int baudRate, int dataBits, Parity parity,
            StopBits stopBits, Handshake handshake, bool dtrEnable);

        void Unregister(string name);
    }
}
