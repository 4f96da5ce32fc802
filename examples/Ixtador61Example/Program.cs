/*
 * Connects a driver to one named serial port and prints what it reports until Ctrl+C. Main gives
 * the driver a ComPortManager, a test-battery callback, a status printer and a function that
 * returns null, then waits. ComPortManager.Register starts a background thread that opens the port
 * and offers it until the offer is accepted. The `registration` field, shared by callers and that
 * thread, decides whether the thread keeps offering.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Model;
using ValbeLia.IxtadorAudiometry.Domain;

namespace Ixtador61Example
{
    /// <summary>
    /// Runs the IXTADOR 61 driver on the serial port named on the command line, printing each
    /// connection status change and the air-conduction thresholds of each test battery. Ctrl+C stops it.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Ixtador61Example.exe PORT");
                return;
            }
            var stop = new ManualResetEvent(false);
            // Setting Cancel keeps the process alive so Main can leave the using block and dispose
            // the driver; Set wakes the wait below.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (new Ixtador61(new ComPortManager(args[0]), OnTestBattery, status => Console.WriteLine("Status: {0}", status), () => null))
            {
                stop.WaitOne();
            }
        }

        private static void OnTestBattery(string description, TestBatteryDataMessage testBattery)
        {
            Console.WriteLine("Test battery from {0}", description);
            PrintThresholds("Left", testBattery.LeftEarTestBattery);
            PrintThresholds("Right", testBattery.RightEarTestBattery);
        }

        private static void PrintThresholds(string ear, TestBatteryDataMessage.TestBattery testBattery)
        {
            // Frequencies run from 125 to 8000 Hz. Frequencies with no air-conduction measurement
            // are dropped, so an ear with none prints an empty list. A kept value prints as, for
            // example, "1000: 20", or "1000: 20 (no response)".
            var thresholds = new[] { FrequencyUtil.F125, FrequencyUtil.F250, FrequencyUtil.F500, FrequencyUtil.F750, FrequencyUtil.F1000, FrequencyUtil.F1500, FrequencyUtil.F2000, FrequencyUtil.F3000, FrequencyUtil.F4000, FrequencyUtil.F6000, FrequencyUtil.F8000 }
                .Select(frequency => new { frequency, measurement = testBattery.PureToneTestPart.LowFrequencyMeasurement(frequency).AirConductionTestEar })
                .Where(threshold => threshold.measurement != null)
                .Select(threshold => string.Format("{0}: {1}{2}", threshold.frequency, threshold.measurement.HearingLevel, threshold.measurement.HasNoResponse ? " (no response)" : ""));
            Console.WriteLine("  {0} air conduction: {1}", ear, string.Join(", ", thresholds));
        }
    }

    /// <summary>
    /// Offers one serial port, opened with the registered settings, until a driver keeps it.
    /// A port given back is closed and offered again.
    /// </summary>
    internal class ComPortManager : IComPortManager
    {
        private readonly string portName;
        private object registration;

        public ComPortManager(string portName)
        {
            this.portName = portName;
        }

        public void Register(string name, Func<SerialPort, bool> offer, int baudRate, int dataBits, Parity parity,
            StopBits stopBits, Handshake handshake, bool dtrEnable)
        {
            // Each call makes a new token. The loop runs only while `registration` still holds
            // that token, so a later Register or Unregister ends an earlier loop at its next
            // check.
            var thisRegistration = registration = new object();
            new Thread(() =>
            {
                while (registration == thisRegistration)
                {
                    var port = new SerialPort(portName, baudRate, parity, dataBits, stopBits) { Handshake = handshake, DtrEnable = dtrEnable };
                    port.Open();
                    Console.WriteLine("Offering {0} to {1}", portName, name);
                    // True means the driver keeps the open port and the thread ends. False closes
                    // the port, and the next pass opens a new one.
                    if (offer(port))
                    {
                        Console.WriteLine("{0} kept {1}", name, portName);
                        return;
                    }
                    Console.WriteLine("{0} gave {1} back", name, portName);
                    port.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Unregister(string name)
        {
            // A port the driver already kept is not closed here.
            registration = null;
        }
    }
}
