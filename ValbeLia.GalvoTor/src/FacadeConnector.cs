/*
 * Finds and opens a serial port at 9600 baud, 8 data bits, no parity and one stop bit, with RTS
 * handshaking and DTR raised, and exposes the port's stream. The constructor loads the manual-port
 * flag and the saved port name from the current user's registry. Start then tries either only the
 * saved port or every port the system lists, and keeps the first one that opens.
 * SetManualSerialPortSettings updates both properties and the registry, so the change is used by
 * the next Start. Dispose closes the port.
 */
using System;
using System.IO;
using System.IO.Ports;
using log4net;
using Microsoft.Win32;

namespace ValbeLia.GalvoTor
{
    /// <summary>
    /// Opens the serial data port on which the IXTADOR 61 is emulated, with the instrument's line
    /// settings: the saved port when the port is set by hand, otherwise the first port that opens.
    /// The choice is kept under HKEY_CURRENT_USER\Software\ValbeLia\GalvoTor.
    /// </summary>
    public class FacadeConnector : IDisposable
    {
        private const string RegistryKeyPath = @"Software\ValbeLia\GalvoTor";
        private const string ManualSetSerialPortValueName = "ManualSetSerialPort";
        private const string SavedPortValueName = "SavedPort";

        private static readonly ILog Logger = LogManager.GetLogger(typeof(FacadeConnector));

        private SerialPort serialPort;

        public FacadeConnector()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
            {
                if (key != null)
                {
                    // The flag is stored as the text of bool.ToString, and string.Equals is
                    // ordinal, so only the exact string "True" counts; a missing value or any
                    // other value leaves the flag false.
                    ManualSetSerialPort = bool.TrueString.Equals(key.GetValue(ManualSetSerialPortValueName));
                    SavedPort = key.GetValue(SavedPortValueName) as string;
                }
            }
        }

        /// <summary>
        /// The name of the port that Start opened, or null.
        /// </summary>
        public string COMPortCreated { get; private set; }

        public Stream FacadeStream { get; private set; }

        public bool ManualSetSerialPort { get; private set; }

        public string SavedPort { get; private set; }

        public void Start()
        {
            // If no port opens, Start returns without setting COMPortCreated or FacadeStream, so
            // on a fresh instance both stay null.
            foreach (var portName in ManualSetSerialPort ? new[] { SavedPort } : SerialPort.GetPortNames())
            {
                var port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One) { Handshake = Handshake.RequestToSend, DtrEnable = true };
                try
                {
                    port.Open();
                }
                catch (Exception ex)
                {
                    Logger.WarnFormat("Unable to open serial port {0}: {1}", portName, ex.Message);
                    continue;
                }
                serialPort = port;
                COMPortCreated = portName;
                FacadeStream = port.BaseStream;
                return;
            }
        }

        public void SetManualSerialPortSettings(bool manualSetSerialPort, string savedPort)
        {
            ManualSetSerialPort = manualSetSerialPort;
            SavedPort = savedPort;
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                key.SetValue(ManualSetSerialPortValueName, manualSetSerialPort.ToString());
                // The registry cannot store a null value, so null is written as an empty string,
                // and reading it back gives an empty name rather than null.
                key.SetValue(SavedPortValueName, savedPort ?? string.Empty);
            }
        }

        public void Dispose()
        {
            if (serialPort != null)
            {
                serialPort.Close();
                serialPort = null;
            }
        }
    }
}
