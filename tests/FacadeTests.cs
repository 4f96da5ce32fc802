/*
 * Drives the facade end to end over a TestStream: each test pushes a pushbutton record into the
 * stream and reads back what the facade writes. The class fixture holds a device whose sessions
 * folder supplies audiograms. The constructor connects that device and wires it to a fresh facade
 * for each test, and Dispose detaches both again. Session XML placed in that folder is what the
 * facade turns into the 1634-character test battery record checked below.
 */
using System;
using System.IO;
using System.Threading;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output;
using ValbeLia.GalvoTor;
using ValbeLia.IxtadorAudiometry.Domain;
using ValbeLia.IxtadorAudiometry.Domain.Model;
using Xunit;

namespace ValbeLia.Tests
{
    /// <summary>
    /// The data port as Program.Start joins it: the facade answers on one end of a stream pair for
    /// the audiogram source on the stand-in device.
    /// </summary>
    [Collection("Stand-in device")]
    public class FacadeTests : IClassFixture<StandInDevice>, IDisposable
    {
        /// <summary>
        /// This is the NACK record as the server encodes it, and its checksum works out as 0x3A +
        /// 0x34 + 0x31 + 0x30 = 0xCF.
        /// </summary>
        private const string Nack = ":410CF\r\n";
        private readonly StandInDevice device;
        private readonly TestStream stream = new TestStream();
        private readonly Ixtador61Facade facade;

        public FacadeTests(StandInDevice device)
        {
            this.device = device;
            // Reconnects the shared device for each test, since xUnit builds a new instance of
            // this class per test.
            device.StartConnected();
            facade = new Ixtador61Facade { Stream = stream, AudiogramSource = device.Source };
        }

        public void Dispose()
        {
            // Clearing both properties unhooks this test's facade from the shared device and from
            // the stream.
            facade.AudiogramSource = null;
            facade.Stream = null;
        }

        [Theory]
        [InlineData(":5430\n", ":704 3.10B7\r\n")]
        [InlineData(":5361\n", ":\u000640\r\n")]
        [InlineData(":5410\n", "")]
        [InlineData(":5991\n", Nack)]
        [InlineData(":8123\n", Nack)]
        public void EachPushButtonGetsItsReply(string record, string reply)
        {
            // The NACK that follows shows where the reply ends, or that there was none.
            stream.Receive(record + ":5991\n");

            // Waiting for the reply plus one NACK and then comparing exactly shows that the reply
            // was right and that nothing else came before the trailing NACK. The 8123 record is
            // not a pushbutton record and 5991 is not an accepted button, so both get a NACK,
            // while 5410 gets no answer at all.
            Assert.Equal(reply + Nack, stream.WaitForSent(reply.Length + Nack.Length));
        }

        [Theory]
        [InlineData(":5472\n", ":5")]
        [InlineData(":5474\n", ":9")]
        public void ShortAndMostRecentDataGetTheirRecords(string record, string recordType)
        {
            stream.Receive(record);

            // Both records are 49 characters long, so the type character after the colon is what
            // tells them apart.
            var sent = stream.WaitForSent(49);
            Assert.Equal(49, sent.Length);
            Assert.StartsWith(recordType, sent);
        }

        [Fact]
        public void TheTestBatteryCarriesTheLatestSession()
        {
            // The facade reads session files from the device's sessions folder, and this file
            // supplies the values asserted below.
            File.WriteAllText(device.Path("sessions/2026-03-01.xml"), Session);

            stream.Receive(":5473\n");

            var record = stream.WaitForSent(1634);
            Assert.Equal(1634, record.Length);
            // Skips the colon and takes the 1629-character body, leaving off the two checksum
            // characters and CR LF: 1 + 1629 + 2 + 2 = 1634.
            var battery = new TestBatteryDataMessage(new StringReader(record.Substring(1, 1629)));
            var left = battery.LeftEarTestBattery;
            var right = battery.RightEarTestBattery;
            Assert.Equal(35, (double)left.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F1000).AirConductionTestEar.HearingLevel);
            Assert.True(right.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F2000).AirConductionTestEar.HasNoResponse);
            // At 500 Hz only the masked status is Heard. The masked intensity 45 therefore becomes
            // the test-ear level, and IntensityMTMasked 65 becomes the masking-ear level.
            Assert.Equal(45, (double)left.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F500).AirConductionTestEar.HearingLevel);
            Assert.Equal(65, (double)left.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F500).AirConductionMaskingEar.HearingLevel);
            Assert.Equal(40, (double)left.SpeechTestPart.TestEarThreshold.HearingLevel);
            // The session has no count of words presented. The value 25 matches 20 words correct
            // at a score of 80: 20 / 0.80 = 25.
            Assert.Equal(25, left.SpeechTestPart.NumberPresented);
            Assert.Same(Stimulus.WhiteNoise, left.SpeechTestPart.MaskingType);
            // The right ear has no speech entry, so its threshold stays null.
            Assert.Null(right.SpeechTestPart.TestEarThreshold);
            var sisi = left.SisiTestPart.LowFrequencyMeasurement(FrequencyUtil.F1000);
            Assert.Equal(20, (double)sisi.TestEarThreshold.HearingLevel);
            // SISIStep 1 becomes the pulse height, and the session's NumberPresented is not
            // checked.
            Assert.Equal(1, (double)sisi.PulseHeight);
            Assert.Equal(15, sisi.NumberOfResponses);
        }

        [Fact]
        public void MaskedFreeFieldPointsFillTheSoundFieldAndASessionWithoutSpeechIsSent()
        {
            var path = device.Path("sessions/2026-04-01.xml");
            // Free-field tones (ConductionTypes FF) put the masked intensity 40 into the
            // sound-field slot, and the bone conduction slots stay empty.
            File.WriteAllText(path, FreeFieldSession);

            stream.Receive(":5473\n");

            var record = stream.WaitForSent(1634);
            // The file is removed once the record is captured, so it does not stay in the shared
            // sessions folder for later tests.
            File.Delete(path);
            Assert.Equal(1634, record.Length);
            var left = new TestBatteryDataMessage(new StringReader(record.Substring(1, 1629))).LeftEarTestBattery;
            foreach (var point in new[] { left.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F1000), left.PureToneTestPart.HighFrequencyMeasurement(FrequencyUtil.F10000) })
            {
                Assert.Equal(40, (double)point.SoundField.HearingLevel);
                Assert.Null(point.BoneConductionTestEar);
                Assert.Null(point.BoneConductionMaskingEar);
            }
        }

        [Fact]
        public void WithNoSessionNothingIsSent()
        {
            foreach (var session in Directory.GetFiles(device.Path("sessions")))
            {
                File.Delete(session);
            }

            stream.Receive(":5473\n");

            // The absence of output cannot be awaited, so the test waits a fixed second before
            // checking that nothing was written.
            Thread.Sleep(1000);
            Assert.Equal("", stream.Sent);
        }

        /// <summary>
        /// This tone template takes the frequency as its only placeholder, and every point is heard
        /// at 30 unmasked and 40 masked.
        /// </summary>
        private const string FreeFieldTone = @"<Tone><Earside>Left</Earside><ConductionTypes>FF</ConductionTypes><MeasurementType>HL</MeasurementType><SignalTypeMasking>Undefined</SignalTypeMasking><THCondidtion>Unaided</THCondidtion>
    <TonePoint><Frequency>{0}</Frequency><StatusUT>Heard</StatusUT><IntensityUT>30</IntensityUT><StatusMT>Heard</StatusMT><IntensityMT>40</IntensityMT><IntensityMTMasked>60</IntensityMTMasked></TonePoint></Tone>";

        // The pure-tone 10000 Hz point has no low-frequency slot, so it is skipped.
        private static readonly string FreeFieldSession = "<Data xmlns='uuid:ee2fbfd9-47a5-4dc8-a9eb-42d9995802ab'><Session><PureTone>" + string.Format(FreeFieldTone, 1000) + string.Format(FreeFieldTone, 10000) +
            "</PureTone><HighFrequency>" + string.Format(FreeFieldTone, 10000) + "</HighFrequency></Session></Data>";

        /// <summary>
        /// Holds left air conduction at 1000 and 500 Hz, a right no-response at 2000 Hz, left
        /// speech with white-noise masking and one left SISI point at 1000 Hz.
        /// </summary>
        private const string Session = @"<Data xmlns='uuid:ee2fbfd9-47a5-4dc8-a9eb-42d9995802ab'><Session>
<PureTone>
  <Tone><Earside>Left</Earside><ConductionTypes>AC</ConductionTypes><MeasurementType>HL</MeasurementType><SignalTypeMasking>Undefined</SignalTypeMasking><THCondidtion>Unaided</THCondidtion>
    <TonePoint><Frequency>1000</Frequency><StatusUT>Heard</StatusUT><IntensityUT>35</IntensityUT><StatusMT>Undefined</StatusMT><IntensityMT>0</IntensityMT><IntensityMTMasked>0</IntensityMTMasked></TonePoint>
    <TonePoint><Frequency>500</Frequency><StatusUT>Undefined</StatusUT><IntensityUT>0</IntensityUT><StatusMT>Heard</StatusMT><IntensityMT>45</IntensityMT><IntensityMTMasked>65</IntensityMTMasked></TonePoint>
  </Tone>
  <Tone><Earside>Right</Earside><ConductionTypes>AC</ConductionTypes><MeasurementType>HL</MeasurementType><SignalTypeMasking>Undefined</SignalTypeMasking><THCondidtion>Unaided</THCondidtion>
    <TonePoint><Frequency>2000</Frequency><StatusUT>NoResponse</StatusUT><IntensityUT>50</IntensityUT><StatusMT>Undefined</StatusMT><IntensityMT>0</IntensityMT><IntensityMTMasked>0</IntensityMTMasked></TonePoint>
  </Tone>
</PureTone>
<SpeechData>
  <Speech><Earside>Left</Earside><MeasurementType>SRT</MeasurementType><SignalTypeMasking>WN</SignalTypeMasking>
    <SpeechPoint><Intensity1>40</Intensity1><Intensity1Masked>60</Intensity1Masked><WordsRepeatedCorrect>20</WordsRepeatedCorrect><Score>80</Score></SpeechPoint></Speech>
</SpeechData>
<SisiData><Measured><SISI><Frequency>1000</Frequency><EarSide>Left</EarSide><Intensity>20</Intensity><SISIStep>1</SISIStep><NumberOfResponses>15</NumberOfResponses><NumberPresented>20</NumberPresented></SISI></Measured></SisiData>
</Session></Data>";
    }
}
