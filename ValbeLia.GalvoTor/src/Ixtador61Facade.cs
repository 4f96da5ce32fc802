/*
 * Connects a serial-style byte stream to an audiogram source and answers pushbutton commands that
 * arrive through a `Server` wrapped around that stream. Incoming messages go through
 * `OnMessageReceivedEvent`, which looks up a static command table and runs the matching handler
 * with the facade instance. Most handlers reply at once, but the test-battery command only asks
 * the audiogram source to refresh. The reply for that command is sent later, when the source
 * raises `PropertyChanged` for `MostRecentSession`. That reply is built by reading the session XML
 * into a `TestBatteryDataMessage`: pure tone first, then high frequency, speech and SISI parts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ValbeLia.IxtadorAudiometry.Domain;
using ValbeLia.IxtadorAudiometry.Domain.Model;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Domain.Exceptions;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.AlviNo.Domain.Audiometers.Audiostar;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Communication;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Input;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output;
using ValbeLia.AlviNo.Domain.Communication;
using ValbeLia.AlviNo.Domain.Messages.Output;
using log4net;
using Measurement = ValbeLia.AlviNo.Domain.Messages.Output.Measurement;

namespace ValbeLia.GalvoTor
{
    /// <summary>
    /// Holds one connection (stream plus server) and one audiogram source at a time; both are
    /// swapped through their property setters, which also move the event subscriptions.
    /// </summary>
    public class Ixtador61Facade
    {
        #region Private Constants
        /// <summary>
        /// Element name and the three text values that mark which ear a Tone, Speech or SISI record
        /// belongs to; "Both" records are written to each ear.
        /// </summary>
        private const string EarsideMoniker = "Earside";
        private const string EarsideRightValue = "Right";
        private const string EarsideLeftValue = "Left";
        private const string EarsideBothValue = "Both";

        /// <summary>
        /// Values compared with a Tone's `ConductionTypes` text; the pure tone loops run once per
        /// value, in the order AC, FF, BC.
        /// </summary>
        private const string AirConductionValue = "AC";
        private const string FreeFieldConductionValue = "FF";
        private const string BoneConductionValue = "BC";

        /// <summary>
        /// A `StatusUT`/`StatusMT` of "Undefined" means no reading is stored; any other status
        /// builds a `Measurement` whose flag is true unless the status is exactly "Heard".
        /// </summary>
        private const string HeardValue = "Heard";
        private const string UndefinedValue = "Undefined";

        /// <summary>
        /// Child element names looked up under `AudiostarXmlNamespace` in the session XML.
        /// </summary>
        private const string SessionMoniker = "Session";
        private const string ToneMoniker = "Tone";
        private const string FrequencyMoniker = "Frequency";
        private const string StatusUtMoniker = "StatusUT";
        private const string StatusMtMoniker = "StatusMT";
        private const string IntensityMtMoniker = "IntensityMT";
        private const string IntensityUtMoniker = "IntensityUT";
        private const string IntensityMtMaskedMoniker = "IntensityMTMasked";
        #endregion Private Constants

        #region Private Static Readonly Fields
        private static readonly Type ClassType = typeof(Ixtador61Facade);
        private static readonly ILog Logger = LogManager.GetLogger(ClassType);
        /// <summary>
        /// Maps each pushbutton command to the handler run for it; it is filled once by the static
        /// constructor and read by every instance. `OnMessageReceivedEvent` runs the first entry
        /// whose key the message matches.
        /// </summary>
        private static readonly Dictionary<PushbuttonCodeMessage.Command, Action<Ixtador61Facade>> CommandActions =
            new Dictionary<PushbuttonCodeMessage.Command, Action<Ixtador61Facade>>();
        /// <summary>
        /// Every element lookup in this class prefixes this namespace, so elements in the session
        /// XML without it are not found.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace AudiostarXmlNamespace = 
            System.Xml.Linq.XNamespace.Get("uuid:ee2fbfd9-47a5-4dc8-a9eb-42d9995802ab");
        #endregion
        
        #region Private Fields
        /// <summary>
        /// Created by the `Stream` setter around the current stream; null while no stream is set,
        /// and every handler returns early in that case.
        /// </summary>
        private Server server;
        private Stream stream;
        /// <summary>
        /// Supplies the session XML through `MostRecentSession`; its change notification triggers
        /// sending the test battery record.
        /// </summary>
        private IAudiogramSource audiogramSource;
        #endregion
        
        #region Public Properties
        /// <summary>
        /// Setting a new value tears down the old connection before building the new one; setting
        /// null just disconnects.
        /// </summary>
        public Stream Stream
        {
            get { return stream; }

            set
            {
                // The previous stream is closed and disposed here, so a caller must not keep using
                // a stream after replacing it.
                if (stream != null)
                {
                    // This will close the port connection
                    stream.Close();
                    stream.Dispose();
                }

                if(server != null)
                {
                    // Unhooking before dropping the reference keeps a late message from the old
                    // server from reaching this facade.
                    server.MessageReceivedEvent -= OnMessageReceivedEvent;
                    server = null;
                }

                stream = value;

                // With a null stream no `Server` is created, so later messages and handlers see
                // `server == null` and do nothing.
                if (stream == null)
                {
                    return;
                }

                // The server is built only after `stream` is assigned, and the handler is attached
                // to it, so replies always go out on the stream just set.
                server = new Server(stream);
                server.MessageReceivedEvent += OnMessageReceivedEvent;
            }
        }

        public IAudiogramSource AudiogramSource
        {
            get { return audiogramSource; }

            // Moves the `PropertyChanged` subscription from the old source to the new one; a null
            // value leaves the facade with no source.
            set
            {
                if(audiogramSource != null)
                {
                    audiogramSource.PropertyChanged -= OnAudiogramSourcePropertyChangedEvent;
                    audiogramSource = null;
                }

                audiogramSource = value;

                if(audiogramSource != null)
                {
                    audiogramSource.PropertyChanged += OnAudiogramSourcePropertyChangedEvent;
                }
            }
        }

        #endregion Public Properties

        #region Event Handling Methods

        private void OnAudiogramSourcePropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of `MostRecentSession` counts; other property changes are ignored.
            // This is the second half of the test-battery command: `RefreshTestBatteryDataRecord`
            // asks for a refresh, and the resulting change sends the record.
            if(e.PropertyName == PropertyUtil.GetPropertyName<IAudiogramSource>(x => x.MostRecentSession))
            {
                TransferTestBatteryDataRecord(this);
            }
        }

        private void OnMessageReceivedEvent(IMessage message)
        {
            // Guards against a message raised while the stream is being replaced or after it was
            // set to null.
            if(server == null)
            {
                return;
            }
            PushbuttonCodeMessage pushbuttonCodeMessage = message as PushbuttonCodeMessage;
            if (pushbuttonCodeMessage == null)
            {
                // A message that is not a PushbuttonCodeMessage is answered with a NACK.
                server.SendMessage(ErrorMessage.Nack);
                return;
            }

            // Each table entry is tested with `IsCommand`; the handler runs with this instance and
            // the search stops at the first match.
            foreach (var entry in CommandActions)
            {
                if(pushbuttonCodeMessage.IsCommand(entry.Key))
                {
                    entry.Value(this);
                    return;
                }
            }

            // The command was not found, i.e. the button code does not match a command.
            server.SendMessage(ErrorMessage.Nack);
        }

        #endregion Event Handling Methods

        #region Static Methods

        /// <summary>
        /// Two command codes, `TransferShortDataRecord16` and `TransferShortDataRecord61`, share
        /// one handler. The test-battery command maps to a refresh rather than a direct send.
        /// </summary>
        static Ixtador61Facade()
        {
            CommandActions.Add(PushbuttonCodeMessage.Command.TransferUnitIdRecord, TransferUnitIdRecord);
            CommandActions.Add(PushbuttonCodeMessage.Command.TransferShortDataRecord16, TransferShortDataRecord);
            CommandActions.Add(PushbuttonCodeMessage.Command.TransferShortDataRecord61, TransferShortDataRecord);
            CommandActions.Add(PushbuttonCodeMessage.Command.TransferTestBatteryDataRecord, RefreshTestBatteryDataRecord);
            CommandActions.Add(PushbuttonCodeMessage.Command.TransferMostRecentDataRecord, TransferMostRecentDataRecord);
            CommandActions.Add(PushbuttonCodeMessage.Command.Save, Save);
            CommandActions.Add(PushbuttonCodeMessage.Command.QuasarDataErase, QuasarDataErase);
        }

        /// <summary>
        /// Replies with an `InstrumentTypeMessage`; unlike the other send handlers it also needs an
        /// audiogram source, and stays silent without one.
        /// </summary>
        private static void TransferUnitIdRecord(Ixtador61Facade facade)
        {
            Logger.Debug("In TransferUnitIdRecord");
            if (facade == null || facade.audiogramSource == null || facade.server == null)
            {
                return;
            }
            facade.server.SendMessage(new InstrumentTypeMessage());
        }

        private static void TransferShortDataRecord(Ixtador61Facade facade)
        {
            Logger.Debug("In TransferShortDataRecord");
            Server server;
            // The assignment inside the condition captures the server once, so the null check and
            // the send use the same instance.
            if((facade == null) || (server = facade.server) == null)
            {
                return;
            }
            server.SendMessage(new ShortDataMessage());
        }

        /// <summary>
        /// Called from the property-change handler, not from the command table; sends the message
        /// built from the source's current `MostRecentSession`.
        /// </summary>
        private static void TransferTestBatteryDataRecord(Ixtador61Facade facade)
        {
            Logger.Debug("In TransferTestBatteryDataRecord");
            IAudiogramSource source = null;
            Server server;
            if ((facade == null) || (source = facade.audiogramSource) == null || (server = facade.server) == null)
            {
                return;
            }
            server.SendMessage(CreateTestBatteryDataMessage(source.MostRecentSession));
        }

        /// <summary>
        /// Returns null for a null session element. Otherwise it fills a fresh message in a fixed
        /// order: pure tone, which includes the high frequency data, then speech, then SISI.
        /// </summary>
        private static TestBatteryDataMessage CreateTestBatteryDataMessage(XElement xElement)
        {

            if (xElement == null)
            {
                return null;
            }

            TestBatteryDataMessage message = new TestBatteryDataMessage();

            // Each part reads `Session` as a child of the passed element, so the argument is the
            // document or wrapper that contains `Session`, not `Session` itself.
            PopulatePureTonePart(xElement, message);
            PopulateSpeechPart(xElement, message);
            PopulateSisiPart(xElement, message);

            return message;
        }

        /// <summary>
        /// Sends nothing itself; `RefreshMostRecentSession` is expected to update
        /// `MostRecentSession`, whose `PropertyChanged` then sends the record through
        /// `TransferTestBatteryDataRecord`.
        /// </summary>
        private static void RefreshTestBatteryDataRecord(Ixtador61Facade facade)
        {
            if(facade == null || facade.audiogramSource == null)
            {
                return;
            }

            facade.audiogramSource.RefreshMostRecentSession();
        }

        private static void TransferMostRecentDataRecord(Ixtador61Facade facade)
        {
            Logger.Debug("In TransferMostRecentDataRecord");
            Server server;
            if ((facade == null) || (server = facade.server) == null)
            {
                return;
            }
            server.SendMessage(new MostRecentTestMessage());
        }

        /// <summary>
        /// Logs the command and sends no reply.
        /// </summary>
        private static void Save(Ixtador61Facade facade)
        {
            Logger.Debug("In Save");
        }

        /// <summary>
        /// Replies with `Server.AckMessage`.
        /// </summary>
        private static void QuasarDataErase(Ixtador61Facade facade)
        {
            Logger.Debug("In QuasarDataErase");
            facade.server.SendMessage(Server.AckMessage);
        }

        /// <summary>
        /// Fills the speech part from at most two Speech records. The first is the last Speech
        /// record in the document; the second is the last record for the opposite ear with the same
        /// `MeasurementType`.
        /// </summary>
        private static void PopulateSpeechPart(XElement xElement, TestBatteryDataMessage testBatteryDataMessage)
        {
            XElement sessionElement = xElement.Element(AudiostarXmlNamespace + SessionMoniker);
            // Session must be present. A session without SpeechData has no speech part to fill.
            XElement speechDataElement = sessionElement.Element(AudiostarXmlNamespace + "SpeechData");
            if (speechDataElement == null)
            {
                return;
            }

            // `Descendants` returns records in document order, so `LastOrDefault` picks the last
            // Speech record in `SpeechData`.
            XElement lastSpeechEarElement = speechDataElement.
                Descendants(AudiostarXmlNamespace + "Speech").
                LastOrDefault();

            if(lastSpeechEarElement == null)
            {
                return;
            }

            PopulateSpeechEarPart(lastSpeechEarElement, testBatteryDataMessage);

            string tempEarsideValue = lastSpeechEarElement.Element(AudiostarXmlNamespace + EarsideMoniker).Value;

            // A "Both" record has already filled both ears in `PopulateSpeechEarPart`, so no
            // second lookup is needed.
            if(tempEarsideValue == EarsideBothValue)
            {
                return;
            }

            // Any earside other than "Right" maps to "Right". For example, a last record for Left
            // looks for a Right record, and a value that is not one of the three also looks for
            // Right.
            string otherEarSideValue = tempEarsideValue == EarsideRightValue ?
                EarsideLeftValue : EarsideRightValue;

            // Example: records [Right/A, Left/A, Right/B] in that order. The last is Right/B, so
            // this looks for the last Left record of type B. None exists, so the null result makes
            // the next call return without writing.
            XElement sameTestOtherEarSpeechElement = speechDataElement.
                Descendants(AudiostarXmlNamespace + "Speech").
                Where(speech => speech.Element(AudiostarXmlNamespace + EarsideMoniker).Value == otherEarSideValue 
                    && speech.Element(AudiostarXmlNamespace + "MeasurementType").Value == 
                        lastSpeechEarElement.Element(AudiostarXmlNamespace + "MeasurementType").Value).
                LastOrDefault();

            PopulateSpeechEarPart(sameTestOtherEarSpeechElement, testBatteryDataMessage);
        }

        /// <summary>
        /// Sends the record to the right, left or both ear battery parts according to its `Earside`
        /// text; any other value writes nothing.
        /// </summary>
        private static void PopulateSpeechEarPart(XElement speechElement, TestBatteryDataMessage testBatteryDataMessage)
        {
            if (speechElement == null)
            {
                return;
            }

            var tempEarsideValue = speechElement.Element(AudiostarXmlNamespace + EarsideMoniker).Value;

            if (tempEarsideValue == EarsideBothValue)
            {
                PopulateSpeechTest(speechElement, testBatteryDataMessage.RightEarTestBattery.SpeechTestPart);
                PopulateSpeechTest(speechElement, testBatteryDataMessage.LeftEarTestBattery.SpeechTestPart);
            }
            else if (tempEarsideValue == EarsideRightValue)
            {
                PopulateSpeechTest(speechElement, testBatteryDataMessage.RightEarTestBattery.SpeechTestPart);
            }
            else if (tempEarsideValue == EarsideLeftValue)
            {
                PopulateSpeechTest(speechElement, testBatteryDataMessage.LeftEarTestBattery.SpeechTestPart);
            }
        }

        /// <summary>
        /// Reads only the `SpeechPoint` child; a Speech record without one leaves the speech test
        /// unchanged.
        /// </summary>
        private static void PopulateSpeechTest(XElement speechElement,
            TestBatteryDataMessage.TestBattery.SpeechTest speechTest)
        {
            if(speechElement == null)
            {
                return;
            }

            var speechPointElement = speechElement.Element(AudiostarXmlNamespace + "SpeechPoint");

            if(speechPointElement != null)
            {
                speechTest.TestEarThreshold =
                    Measurement.CreateMeasurement(
                        speechPointElement.Element(AudiostarXmlNamespace + "Intensity1").Value, null);

                speechTest.MaskingEarThreshold =
                    Measurement.CreateMeasurement(
                        speechPointElement.Element(AudiostarXmlNamespace + "Intensity1Masked").Value, null);

                // `TryParse` leaves 0 on text that is not a number or falls outside the `Int16`
                // range, so a bad count becomes 0 instead of throwing.
                Int16 numberCorrect;
                Int16.TryParse(
                    speechPointElement.Element(AudiostarXmlNamespace + "WordsRepeatedCorrect").Value,
                    out numberCorrect);

                speechTest.NumberCorrect = numberCorrect;

                Int16 percentage;
                Int16.TryParse(
                    speechPointElement.Element(AudiostarXmlNamespace + "Score").Value,
                    out percentage);

                // The number presented is derived back from the count and the percentage score.
                // For example, 15 correct at a score of 75 gives 15 / 0.75 = 20. A score of 0 or
                // less, or an unparsable one, gives 0 and avoids dividing by zero; a fractional
                // result is truncated by the cast.
                speechTest.NumberPresented = percentage <= 0 ? 0 : (short)(numberCorrect / (percentage / 100.00));

                // The masking signal is read from the Speech record itself, not from its
                // `SpeechPoint`.
                var tempSignalTypeMaskingValue = speechElement.Element(AudiostarXmlNamespace + "SignalTypeMasking").Value;

                // Maps the masking code to a `Stimulus`: "WN" to `WhiteNoise`, "SN" to
                // `SpeechNoise`, "Wavefile" to `ExtA`, "CD" to `ExtB`. "Undefined" and any unknown
                // code clear `MaskingType` to null.
                if (UndefinedValue.Equals(tempSignalTypeMaskingValue))
                {
                    speechTest.MaskingType = null;
                }
                else if ("WN".Equals(tempSignalTypeMaskingValue))
                {
                    speechTest.MaskingType = Stimulus.WhiteNoise;
                }
                else if ("SN".Equals(tempSignalTypeMaskingValue))
                {
                    speechTest.MaskingType = Stimulus.SpeechNoise;
                }
                else if ("Wavefile".Equals(tempSignalTypeMaskingValue))
                {
                    speechTest.MaskingType = Stimulus.ExtA;
                }
                else if ("CD".Equals(tempSignalTypeMaskingValue))
                {
                    speechTest.MaskingType = Stimulus.ExtB;
                }
                else
                {
                    speechTest.MaskingType = null;
                }
            }
        }

        /// <summary>
        /// Writes one SISI measurement per `Measured/SISI` element into the low-frequency slot for
        /// its frequency. When several elements share an ear and frequency, the later one
        /// overwrites.
        /// </summary>
        private static void PopulateSisiPart(XElement xElement, TestBatteryDataMessage testBatteryDataMessage)
        {
            if (xElement == null)
            {
                return;
            }

            XElement sessionElement = xElement.Element(AudiostarXmlNamespace + SessionMoniker);
            XElement sisiElement = sessionElement.Element(AudiostarXmlNamespace + "SisiData");
            if (sisiElement == null)
            {
                return;
            }

            // `Descendants` also finds `Measured` elements nested deeper than direct children of
            // `SisiData`.
            foreach (var measuredElement in sisiElement.Descendants(AudiostarXmlNamespace + "Measured"))
            {
                XElement element = measuredElement.Element(AudiostarXmlNamespace + "SISI");

                Hertz frequency = FrequencyUtil.Convert(element.Element(AudiostarXmlNamespace + FrequencyMoniker).Value);

                // The ear element here is named `EarSide`, not the `Earside` used elsewhere. Only
                // "Left" selects the left battery; any other text, including "Both", goes to the
                // right ear.
                var testBattery = element.Element(AudiostarXmlNamespace + "EarSide").Value == EarsideLeftValue ?
                    testBatteryDataMessage.LeftEarTestBattery : testBatteryDataMessage.RightEarTestBattery;

                // `LowFrequencyMeasurement(frequency)` is called again for each field; all four
                // assignments rely on it returning the same slot for the same frequency.
                testBattery.SisiTestPart.LowFrequencyMeasurement(frequency).TestEarThreshold =
                    Measurement.Convert(element.Element(AudiostarXmlNamespace + "Intensity").Value);

                testBattery.SisiTestPart.LowFrequencyMeasurement(frequency).PulseHeight =
                    Decibel.Convert(element.Element(AudiostarXmlNamespace + "SISIStep").Value);

                // Unlike the speech counts, `Convert.ToInt16` throws a `FormatException` on
                // non-numeric text and an `OverflowException` outside the `Int16` range, which
                // aborts building the whole message.
                Int16 numberOfResponses = Convert.ToInt16(element.Element(AudiostarXmlNamespace + "NumberOfResponses").Value);
                
                testBattery.SisiTestPart.LowFrequencyMeasurement(frequency).NumberOfResponses = numberOfResponses;


                Int16 numberPresented = Convert.ToInt16(element.Element(AudiostarXmlNamespace + "NumberPresented").Value);

                testBattery.SisiTestPart.LowFrequencyMeasurement(frequency).NumberPresented = numberPresented;
            }
        }

        #region Pure Tone Helper Methods

        /// <summary>
        /// Order matters here: the `PureTone` section is read first. Low-frequency blocks in
        /// `HighFrequency` are used only if `PureTone` stored no point. For example, if `PureTone`
        /// is absent, or none of its points pass the filters, a low-frequency block found under
        /// `HighFrequency` fills the low-frequency slots instead.
        /// </summary>
        private static void PopulatePureTonePart(XElement xElement, TestBatteryDataMessage testBatteryDataMessage)
        {
            var wasLowFrequencyProcessed = ProcessPureToneElement(xElement, testBatteryDataMessage);

            ProcessHighFrequencyElement(xElement, testBatteryDataMessage, !wasLowFrequencyProcessed);
        }

        /// <summary>
        /// Reads unaided HL tone blocks from the `HighFrequency` section. Each block is treated as
        /// low or high frequency as a whole, and its points are written into the matching table of
        /// the ear's pure tone part.
        /// </summary>
        private static void ProcessHighFrequencyElement(XElement xElement,
            TestBatteryDataMessage testBatteryDataMessage, bool shouldCaptureLowFrequencyData)
        {
            XElement sessionElement = xElement.Element(AudiostarXmlNamespace + SessionMoniker);
            XElement highFrequencyElement = sessionElement.Element(AudiostarXmlNamespace + "HighFrequency");

            if (highFrequencyElement == null)
            {
                return;
            }

            // Each ear and conduction pair is a separate pass over every Tone. A "Both" tone
            // passes the filter on the Left and the Right pass, so its points are written to both
            // ears.
            foreach (var outerEarsideValue in new[] { EarsideLeftValue, EarsideRightValue })
            {
                foreach (var conductionType in new[] { AirConductionValue, FreeFieldConductionValue, BoneConductionValue })
                {
                    // This query is lazy; `Count()` below runs it once and the `foreach` runs it
                    // again, re-reading the XML each time.
                    var toneBlocks = highFrequencyElement.
                        Descendants(AudiostarXmlNamespace + ToneMoniker).
                        Where(
                         tone =>
                         {
                             // A Tone without `Earside`, `ConductionTypes`, `MeasurementType` or
                             // `THCondidtion` children makes `.Value` throw a
                             // `NullReferenceException`. The element name `THCondidtion` is
                             // matched exactly as written.
                             if (tone.Element(AudiostarXmlNamespace + EarsideMoniker).Value == outerEarsideValue || tone.Element(AudiostarXmlNamespace + EarsideMoniker).Value == EarsideBothValue)
                             {
                                 return (tone.Element(AudiostarXmlNamespace + "ConductionTypes").Value == conductionType
                                         && tone.Element(AudiostarXmlNamespace + "MeasurementType").Value == "HL" &&
                                         tone.Element(AudiostarXmlNamespace + "THCondidtion").Value == "Unaided");
                             }
                             return false;
                         }).
                         Select(tone => tone.Elements(AudiostarXmlNamespace + "TonePoint"));

                    if (toneBlocks.Count() > 0)
                    {
                        var testBattery = outerEarsideValue == EarsideLeftValue ?
                            testBatteryDataMessage.LeftEarTestBattery : testBatteryDataMessage.RightEarTestBattery;

                        // Blocks are handled in document order; for the same ear, conduction and
                        // frequency a later block overwrites the values an earlier one set.
                        foreach (var tonePoints in toneBlocks)
                        {
                            // The category comes from the whole block's set of frequencies, not
                            // from each point, so a block is routed to one table only.
                            var frequencyCategory = GetFrequencyCategory(tonePoints);

                            if (frequencyCategory == FrequencyCategory.Low && !shouldCaptureLowFrequencyData)
                            {
                                // Don't process the low frequencies in high frequency data set
                                continue;
                            }

                            // Picks the low- or high-frequency table once per block. The explicit
                            // cast gives the conditional expression a delegate type, since two
                            // method groups alone have none.
                            var fetchMeasurementFunc = frequencyCategory == FrequencyCategory.Low ?
                                (Func<Hertz, TestBatteryDataMessage.TestBattery.PureToneData>) testBattery.PureToneTestPart.LowFrequencyMeasurement :
                                testBattery.PureToneTestPart.HighFrequencyMeasurement;

                            foreach (var tonePoint in tonePoints)
                            {
                                Hertz frequency = FrequencyUtil.Convert(tonePoint.Element(AudiostarXmlNamespace + FrequencyMoniker).Value);

                                if (frequency == null)
                                {
                                    continue;
                                }

                                // A high-frequency point is kept only if its frequency is in
                                // `SortedHighFrequencies`; low-frequency blocks rely on the lookup
                                // below returning null for unsupported frequencies.
                                if (frequencyCategory == FrequencyCategory.High
                                    && !FrequencyUtil.SortedHighFrequencies.Contains(frequency))
                                {
                                    // Frequencies outside the supported high frequencies are removed
                                    // from the result set
                                    continue;
                                }

                                TestBatteryDataMessage.TestBattery.PureToneData pureToneData = fetchMeasurementFunc(frequency);
                                if (pureToneData == null)
                                {
                                    // Don't transmit bad frequency data
                                    continue;
                                }

                                // The unmasked reading is written first. When the masked status is
                                // also defined, the masked test-ear value written next replaces it
                                // in the same field.
                                string unmaskedStatusValue = tonePoint.Element(AudiostarXmlNamespace + StatusUtMoniker).Value;
                                if (unmaskedStatusValue != UndefinedValue)
                                {
                                    var audiometryResult = new Measurement(
                                        Decibel.Convert(tonePoint.Element(AudiostarXmlNamespace + IntensityUtMoniker).Value),
                                        unmaskedStatusValue != HeardValue);

                                    if (conductionType == AirConductionValue)
                                    {
                                        pureToneData.AirConductionTestEar = audiometryResult;
                                    }
                                    else if (conductionType == FreeFieldConductionValue)
                                    {
                                        pureToneData.SoundField = audiometryResult;
                                    }
                                    else
                                    {
                                        pureToneData.BoneConductionTestEar = audiometryResult;
                                    }
                                }

                                // Masked readings take the flag from the masked status and apply
                                // it to both the test-ear and the masking-ear measurement.
                                string maskedStatusValue = tonePoint.Element(AudiostarXmlNamespace + StatusMtMoniker).Value;

                                if (maskedStatusValue != UndefinedValue)
                                {
                                    var testEarMeasurement = new Measurement(
                                                                    Decibel.Convert(tonePoint.Element(AudiostarXmlNamespace + IntensityMtMoniker).Value),
                                                                    maskedStatusValue != HeardValue);

                                    var maskingEarMeasurement = new Measurement(
                                                                    Decibel.Convert(tonePoint.Element(AudiostarXmlNamespace + IntensityMtMaskedMoniker).Value),
                                                                    maskedStatusValue != HeardValue);

                                    // Air and bone conduction store both test and masking ear;
                                    // free field has only a `SoundField` slot, so just the
                                    // test-ear value is kept there.
                                    if (conductionType == AirConductionValue)
                                    {
                                        pureToneData.AirConductionTestEar = testEarMeasurement;
                                        pureToneData.AirConductionMaskingEar = maskingEarMeasurement;
                                    }
                                    else if (conductionType == FreeFieldConductionValue)
                                    {
                                        pureToneData.SoundField = testEarMeasurement;
                                    }
                                    else
                                    {
                                        pureToneData.BoneConductionTestEar = testEarMeasurement;
                                        pureToneData.BoneConductionMaskingEar = maskingEarMeasurement;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads unaided HL tone blocks from the `PureTone` section, leaving out blocks whose
        /// masking signal is "TEN_Noise". Every point goes to the low-frequency table. It returns
        /// true if at least one point reached a table slot; a missing `PureTone` element returns
        /// false.
        /// </summary>
        private static bool ProcessPureToneElement(XElement xElement, TestBatteryDataMessage testBatteryDataMessage)
        {
            XElement sessionElement = xElement.Element(AudiostarXmlNamespace + SessionMoniker);
            XElement pureToneElement = sessionElement.Element(AudiostarXmlNamespace + "PureTone");

            if (pureToneElement == null)
            {
                return false;
            }

            bool matchingToneFound = false;

            // The same ear and conduction passes as the high frequency reader: "Both" tones reach
            // each ear, and later blocks overwrite earlier ones at the same frequency.
            foreach (var outerEarsideValue in new[] { EarsideLeftValue, EarsideRightValue })
            {
                foreach (var conductionType in
                    new[] { AirConductionValue, FreeFieldConductionValue, BoneConductionValue })
                {
                    var toneBlocks = pureToneElement.
                        Descendants(AudiostarXmlNamespace + ToneMoniker).
                        Where(
                         tone =>
                         {
                             if (tone.Element(AudiostarXmlNamespace + EarsideMoniker).Value == outerEarsideValue || tone.Element(AudiostarXmlNamespace + EarsideMoniker).Value == EarsideBothValue)
                             {
                                 return (tone.Element(AudiostarXmlNamespace + "ConductionTypes").Value == conductionType
                                         && tone.Element(AudiostarXmlNamespace + "MeasurementType").Value == "HL" &&
                                         tone.Element(AudiostarXmlNamespace + "SignalTypeMasking").Value != "TEN_Noise" &&
                                         tone.Element(AudiostarXmlNamespace + "THCondidtion").Value == "Unaided");
                             }
                             return false;
                         }).
                         Select(tone => tone.Elements(AudiostarXmlNamespace + "TonePoint"));

                    if (toneBlocks.Count() > 0)
                    {
                        var testBattery = outerEarsideValue == EarsideLeftValue ?
                            testBatteryDataMessage.LeftEarTestBattery : testBatteryDataMessage.RightEarTestBattery;

                        foreach (var tonePoints in toneBlocks)
                        {
                            foreach (var tonePoint in tonePoints)
                            {
                                Hertz frequency = FrequencyUtil.Convert(tonePoint.Element(AudiostarXmlNamespace + FrequencyMoniker).Value);

                                // Frequencies that do not convert, or are not in
                                // `SortedAllFrequencies`, are skipped before the table lookup.
                                if (frequency == null || !FrequencyUtil.SortedAllFrequencies.Contains(frequency))
                                {
                                    continue;
                                }

                                TestBatteryDataMessage.TestBattery.PureToneData pureToneData = testBattery.PureToneTestPart.LowFrequencyMeasurement(frequency);
                                if (pureToneData == null)
                                {
                                    // Don't transmit bad frequency data
                                    continue;
                                }

                                // Set as soon as a slot is found, even if both statuses of this
                                // point are "Undefined" and nothing is written. That still stops
                                // `HighFrequency` from supplying low-frequency data.
                                matchingToneFound = true;

                                string unmaskedStatusValue = tonePoint.Element(AudiostarXmlNamespace + StatusUtMoniker).Value;
                                if (unmaskedStatusValue != UndefinedValue)
                                {
                                    var audiometryResult = new Measurement(
                                        Decibel.Convert(tonePoint.Element(AudiostarXmlNamespace + IntensityUtMoniker).Value),
                                        unmaskedStatusValue != HeardValue);

                                    if (conductionType == AirConductionValue)
                                    {
                                        pureToneData.AirConductionTestEar = audiometryResult;
                                    }
                                    else if (conductionType == FreeFieldConductionValue)
                                    {
                                        pureToneData.SoundField = audiometryResult;
                                    }
                                    else
                                    {
                                        pureToneData.BoneConductionTestEar = audiometryResult;
                                    }
                                }

                                string maskedStatusValue = tonePoint.Element(AudiostarXmlNamespace + StatusMtMoniker).Value;

                                if (maskedStatusValue != UndefinedValue)
                                {
                                    var testEarMeasurement = new Measurement(
                                        Decibel.Convert(tonePoint.Element(AudiostarXmlNamespace + IntensityMtMoniker).Value),
                                        maskedStatusValue != HeardValue);

                                    var maskingEarMeasurement = new Measurement(
                                        Decibel.Convert(tonePoint.Element(AudiostarXmlNamespace + IntensityMtMaskedMoniker).Value),
                                        maskedStatusValue != HeardValue);

                                    if (conductionType == AirConductionValue)
                                    {
                                        pureToneData.AirConductionTestEar = testEarMeasurement;
                                        pureToneData.AirConductionMaskingEar = maskingEarMeasurement;
                                    }
                                    else if (conductionType == FreeFieldConductionValue)
                                    {
                                        pureToneData.SoundField = testEarMeasurement;
                                    }
                                    else
                                    {
                                        pureToneData.BoneConductionTestEar = testEarMeasurement;
                                        pureToneData.BoneConductionMaskingEar = maskingEarMeasurement;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The return value becomes the negated `shouldCaptureLowFrequencyData` argument of
            // `ProcessHighFrequencyElement`.
            return matchingToneFound;
        }

        /// <summary>
        /// Collects the distinct frequencies of one Tone block into a set and lets
        /// `FrequencyUtil.GetFrequencyCategory` decide its category.
        /// </summary>
        private static FrequencyCategory GetFrequencyCategory(IEnumerable<XElement> tonePoints)
        {
            HashSet<Hertz> hashset = new HashSet<Hertz>();

            // Points whose frequency text does not convert give null and are left out of the set,
            // so they have no effect on the category.
            foreach (Hertz frequency in from freq in tonePoints.Select(tonePoint => 
                FrequencyUtil.Convert(tonePoint.Element(AudiostarXmlNamespace + FrequencyMoniker).Value)) where freq != null select freq)
            {
                hashset.Add(frequency);
            }
            return FrequencyUtil.GetFrequencyCategory(hashset);
        }

        #endregion
        #endregion Static Methods
    }
}
