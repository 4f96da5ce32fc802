/*
 * Serial driver for the audiometer. It waits for the COM port manager to offer a port, sends
 * unit-id requests, and treats the port as confirmed once a reply frame is fully understood. A
 * background thread runs a three-state machine every 3 seconds. The manager's offer callback and
 * the driver thread meet through serialPortMonitor: the offer blocks until the driver answers true
 * (a good frame arrived) or false (the connection was closed). Incoming bytes are assembled into
 * ':'…"\r\n" frames, checksum-checked, and handed to every record handler in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Util;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Model;
using log4net;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
    public class Ixtador61 : IDisposable
    {
        private const string RECORD_START_TOKEN = ":";
        private const string RECORD_END_TOKEN = "\r\n";
        /// <summary>
        /// A frame ends with two hex checksum characters followed by the two terminator characters;
        /// the checksum is the character sum modulo 256.
        /// </summary>
        private const int NUM_CHECKSUM_BYTES = 2;
        private const int NUM_TERMINATOR_BYTES = 2;
        private const int CHECKSUM_MOD_MAX = 256;

        private const int BAUD_RATE = 9600;
        private const int DATA_BITS = 8;

        private const int DRIVER_TASK_PERIOD_MS = 3000;
        /// <summary>
        /// Bounds how many unit-id requests are sent while in the Connecting state before the port
        /// is given up.
        /// </summary>
        private const int MAX_CONNECT_ATTEMPTS = 2;

        private static readonly Type CLASS_TYPE = typeof(Ixtador61);
        private static readonly ILog LOGGER = LogManager.GetLogger(CLASS_TYPE);

        private string softwareRevision;

        /// <summary>
        /// Holds a partial frame across DataReceived events until the terminator arrives.
        /// </summary>
        private string rxData = string.Empty;


        /// <summary>
        /// Every complete frame goes to each handler in list order, and their returned lengths are
        /// summed.
        /// </summary>
        private readonly ICollection<IRemoteRecord> recordTypes;

        public event Action DataReceived;
        private event InstrumentConnectionHandler connectionChanged;

        private SerialPort serialPort;
        private int numConnectTries;

        private ConnectionStatus connectionStatus;

        private readonly Thread ixtador61Thread;
        private readonly IComPortManager comPortManager;

        public Ixtador61(IComPortManager comPortManager, AudiometerTestBatteryChangeHandler testBatteryChangeHandler, InstrumentConnectionHandler connectionHandler, Func<ValbeLia.IxtadorAudiometry.Domain.Model.BoneVibrator> specificBoneConductor)
        {
            this.comPortManager = ArgumentUtil.VerifyMandatoryArgument(comPortManager, "comPortManager");
            // ShortDataRecord receives RequestTestData as its callback, and InstrumentTypeRecord
            // stores the revision through SetSoftwareRev.
            this.recordTypes = new List<IRemoteRecord>()
                               {new InstrumentTypeRecord(this.SetSoftwareRev),
                                new ShortDataRecord(this.RequestTestData),
                                new TestBatteryDataRecord(DescriptionValue, testBatteryChangeHandler, specificBoneConductor),
                                new ErrorRecord()};
            this.connectionChanged = connectionHandler;

            // Registration asks for 9600 baud, 8 data bits, no parity, one stop bit and RTS
            // handshaking; offers then arrive through OnComPortManagerOffer.
            comPortManager.Register("Ixtador61", OnComPortManagerOffer, BAUD_RATE, DATA_BITS, Parity.None, StopBits.One,
                Handshake.RequestToSend, true);

            // A background thread, so it does not keep the process alive; Dispose stops it through
            // the terminate flag.
            ixtador61Thread = new Thread(this.ThreadExecute);
            ixtador61Thread.IsBackground = true;
            ixtador61Thread.Name = "IXTADOR61";
            ixtador61Thread.Start();
            numConnectTries = 0;
        }

        public const string DescriptionValue = "IXTADOR 61 Clinical Audiometer";

        public string Description
        {
            get { return DescriptionValue; }
        }

        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static readonly Type ClassType = typeof(Ixtador61);

        private static readonly ILog Logger = LogManager.GetLogger(ClassType);
        /// <summary>
        /// serialPortMonitor guards serialPort, offeredSerialPort and offeredSerialPortAnswer.
        /// While an offer is pending the answer is null; true accepts the offer and false rejects
        /// it.
        /// </summary>
        private readonly object serialPortMonitor = new object();
        private SerialPort offeredSerialPort;
        private bool? offeredSerialPortAnswer;

        /// <summary>
        /// Runs on the manager's thread and blocks until the driver decides. It refuses at once on
        /// null, or when another offer is pending or a port is already in use.
        /// </summary>
        private bool OnComPortManagerOffer(SerialPort _serialPort)
        {
            if (_serialPort == null)
            {
                return false;
            }

            Logger.DebugFormat("Testing port {0} for presence of IXTADOR61.", _serialPort.PortName);

            lock (serialPortMonitor)
            {
                if (offeredSerialPort != null)
                    return false;
                if (serialPort != null)
                    return false;

                // Publishing the offer wakes FindIxtador61, which waits on the same monitor.
                offeredSerialPort = _serialPort;
                offeredSerialPortAnswer = null;
                Monitor.PulseAll(serialPortMonitor);
            }

            bool result;
            // Waits with no timeout. The answer is set to true by OnDataReceived after a good
            // frame, or to false by CloseConnection.
            lock (serialPortMonitor)
            {
                while (!offeredSerialPortAnswer.HasValue)
                {
                    Monitor.Wait(serialPortMonitor, Timeout.Infinite);
                }
                result = offeredSerialPortAnswer.Value;
                // Clearing the answer and pulsing lets a later offer start from the pending state.
                offeredSerialPortAnswer = null;
                Monitor.PulseAll(serialPortMonitor);
            }
            return result;
        }

        /// <summary>
        /// Also reached through ShortDataRecord's callback. It asks the device to transfer its test
        /// battery data record.
        /// </summary>
        public void RequestTestData()
        {
            PushButtonCodeRecord command = new PushButtonCodeRecord((int)PushButtonCodeRecord.FUNCTIONS.DataTransfer,
                                                                     (int)PushButtonCodeRecord.DATA_TRANSFER_SUBCODES.TestBatteryDataRecord);
            WritePushButtonCodeRecord(command);
        }

        private void SetSoftwareRev(string softwareRev)
        {
            softwareRevision = softwareRev;
        }

        private bool terminate = false;
        /// <summary>
        /// Reports each status change to the connection handler and resets the try counter. The
        /// status is written both here, through DriverTask, and on the serial event thread.
        /// </summary>
        private void ThreadExecute()
        {
            // Captured before the loop, so the starting state itself is not reported.
            ConnectionStatus lastStatus = connectionStatus;
            while (true)
            {
                // The flag is checked only once per pass, so a Dispose can wait up to one full
                // sleep period.
                if (terminate)
                {
                    return;
                }
                if (connectionStatus != lastStatus)
                {
                    numConnectTries = 0;
                    if (connectionChanged != null)
                    {
                        connectionChanged.Invoke(connectionStatus);
                    }
                }
                lastStatus = connectionStatus;
                DriverTask();
                System.Threading.Thread.Sleep(DRIVER_TASK_PERIOD_MS);
            }
        }

        private void DriverTask()
        {
            switch (connectionStatus)
            {
                // FindIxtador61 blocks until an offer arrives or terminate is set. The state then
                // moves to Connecting even though the device has not answered yet.
                case ConnectionStatus.Disconnected:
                    {
                        //Disconnected state
                        FindIxtador61();
                        if (terminate)
                        {
                            //the IXTADOR 61 thread has been terminated
                            return;
                        }
                        connectionStatus = ConnectionStatus.Connecting;
                        break;
                    }

                // The post-increment allows requests at counts 0, 1 and 2. Three requests go out
                // on consecutive ticks, and the fourth tick closes the connection.
                case ConnectionStatus.Connecting:
                    {
                        //connecting state
                        if (numConnectTries++ <= MAX_CONNECT_ATTEMPTS)
                        {
                            RequestDeviceInfo();
                        }
                        else
                        {
                            CloseConnection();
                            numConnectTries = 0;
                        }
                        break;
                    }

                // Nothing is sent once connected; only the closed-port check below applies.
                case ConnectionStatus.Connected:
                    {
                        //connected state
                        
                        break;
                    }
            }
            // A port that was closed elsewhere is cleaned up here and the driver returns to
            // Disconnected.
            if (serialPort != null && !serialPort.IsOpen)
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Polls in 500 ms waits so that terminate is noticed. It adopts the offered port but
        /// leaves the offer pending, because it is answered only once a frame is understood or the
        /// connection closes.
        /// </summary>
        private void FindIxtador61()
        {
            SerialPort answeredSerialPort = null;
            lock (serialPortMonitor)
            {
                while (offeredSerialPort == null)
                {
                    Monitor.Wait(serialPortMonitor, 500);
                    if (terminate)
                    {
                        return;
                    }
                }

                answeredSerialPort = serialPort = offeredSerialPort;
                Monitor.PulseAll(serialPortMonitor);
            }

            // The handler is attached outside the lock. It uses the local copy because serialPort
            // may already have been cleared by CloseConnection.
            answeredSerialPort.DataReceived += this.OnDataReceived;
        }

        /// <summary>
        /// Requests the unit-id record; the reply is parsed by InstrumentTypeRecord.
        /// </summary>
        private void RequestDeviceInfo()
        {
            PushButtonCodeRecord command = new PushButtonCodeRecord((int)PushButtonCodeRecord.FUNCTIONS.TransmitUnitIdRecord,
                                                                     PushButtonCodeRecord.UNIT_ID_RECORD_SUBCODE);
            WritePushButtonCodeRecord(command);
        }

        /// <summary>
        /// WriteLine appends the port's NewLine string. Any write failure is logged and closes the
        /// connection.
        /// </summary>
        private void WritePushButtonCodeRecord(PushButtonCodeRecord command)
        {
            try
            {
                serialPort.WriteLine(command.GetString());
            }
            catch (Exception e)
            {
                LOGGER.DebugFormat("Failed to write command '{0}' through serial port, exception  '{1}'.", command.GetString(), e.Message);
                //error
                CloseConnection();
            }
        }

        /// <summary>
        /// Sets the state to Disconnected before taking the lock. A pending offer is rejected with
        /// false, which wakes OnComPortManagerOffer, and the port is detached.
        /// </summary>
        private void CloseConnection()
        {
            connectionStatus = ConnectionStatus.Disconnected;

            SerialPort localSerialPort = null;
            bool pulled;
            lock (serialPortMonitor)
            {
                // With no port and no offer there is nothing to undo, so repeated calls return
                // here.
                if (offeredSerialPort == null && serialPort == null)
                {
                    return;
                }
                pulled = offeredSerialPort != null;
                if (pulled)
                {
                    offeredSerialPortAnswer = false;
                    offeredSerialPort = null;
                }
                localSerialPort = serialPort;
                serialPort = null;
                Monitor.PulseAll(serialPortMonitor);
            }

            if (localSerialPort == null)
            {
                return;
            }
            localSerialPort.DataReceived -= OnDataReceived;
            // An unconfirmed offer is handed back through the false answer alone, without
            // re-registering, and a driver being disposed does not register again.
            if (pulled || terminate)
            {
                return;
            }

            // A confirmed port that drops is released by unregistering and registering again, so
            // the manager can offer ports afresh.
            comPortManager.Unregister("Ixtador61");
            comPortManager.Register("Ixtador61", OnComPortManagerOffer, BAUD_RATE, DATA_BITS, Parity.None, StopBits.One,
                Handshake.RequestToSend, true);
        }

        /// <summary>
        /// OnDataReceived is called when data comes in the serial port.  It accumulates it until
        /// it sees a message terminator, then it calls the appropriate delegate.
        /// </summary>
        private void OnDataReceived(object s, SerialDataReceivedEventArgs e)
        {
            // Raised for every chunk that arrives, before reading it and whether or not it
            // completes a frame.
            if (this.DataReceived != null)
            {
                this.DataReceived();
            }

            string data = "";
            try
            {
                // A failed read closes the connection and drops the chunk.
                data = serialPort.ReadExisting();
            }
            catch
            {
                CloseConnection();
                return;
            }

            LOGGER.Debug("OnDataReceived, message = '" + data + "'");

            // A chunk that starts with ':' throws away any unfinished frame. A frame split as
            // ":12" and "34\r\n" is joined into ":1234\r\n".
            if (data.StartsWith(RECORD_START_TOKEN))
            {
                rxData = string.Empty;
                //new record starting
            }


            rxData += data;

            if (rxData.EndsWith(RECORD_END_TOKEN))
            {
                //It is the end of the record, look for a record we understand

                if (VerifyChecksum(rxData))
                {

                    LOGGER.Debug("OnDataReceived, rxData = '" + rxData + "'");

                    int byteCount = 0;
                    string rxRecord = rxData;

                    // Handlers that do not recognise the frame return 0, so only a recognising
                    // handler adds to the count.
                    foreach (IRemoteRecord remoteRecord in recordTypes)
                    {
                        byteCount += remoteRecord.ProcessData(rxRecord);
                    }

                    // The frame counts as understood only when the claimed lengths add up to
                    // exactly its length.
                    if (byteCount == rxData.Length)
                    {
                        // The first understood frame confirms the device. It answers a pending
                        // offer with true, which releases the manager's waiting thread.
                        if (connectionStatus != ConnectionStatus.Connected)
                        {
                            connectionStatus = ConnectionStatus.Connected;
                            lock (serialPortMonitor)
                            {
                                if (offeredSerialPort != null)
                                {
                                    offeredSerialPortAnswer = true;
                                    offeredSerialPort = null;
                                    Monitor.PulseAll(serialPortMonitor);
                                }
                            }
                        }
                    }
                }
                //The whole record has been grabbed, or nothing we understand has been found, so reset for new records
                rxData = string.Empty;
                try
                {
                    // Drops whatever arrived after the terminator. A failure here also closes the
                    // connection.
                    serialPort.DiscardInBuffer();
                }
                catch
                {
                    CloseConnection();
                }
            }
        }        

        /// <summary>
        /// The checksum is the sum of every character before the checksum field, including ':',
        /// taken modulo 256. For ":771\r\n", ':' (58) plus '7' (55) gives 113, which is 0x71 and
        /// matches "71". A frame that is too short or has non-hex digits returns false.
        /// </summary>
        private bool VerifyChecksum(string recordData)
        {
            try
            {
                string checkSumValue = recordData.Substring(recordData.Length - NUM_CHECKSUM_BYTES - NUM_TERMINATOR_BYTES, NUM_CHECKSUM_BYTES);
                int checkSumVal = int.Parse(checkSumValue, NumberStyles.HexNumber);
                int computedSum = 0;
                char [] rxDataArray = rxData.ToCharArray();
                for (int i = 0; i < rxDataArray.Length - NUM_CHECKSUM_BYTES - NUM_TERMINATOR_BYTES; i++)
                {
                    computedSum = ( computedSum + rxDataArray[i]) % CHECKSUM_MOD_MAX;
                }
                return (computedSum == checkSumVal);
            } catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Disposes of this instance, closing any serial port connection in progress and deallocating any resources.
        /// </summary>
        public void Dispose()
        {
            // Set before Join so the thread loop and FindIxtador61's wait both exit. With
            // terminate set, CloseConnection then skips re-registering.
            terminate = true;
            LOGGER.Debug("Terminating IXTADOR 61 Watcher.");
            ixtador61Thread.Join();
            CloseConnection();
            comPortManager.Unregister("Ixtador61");
        }
    }
}
