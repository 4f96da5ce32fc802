/*
 * Checks the record handlers that claim incoming text. Each handler is handed a record encoded by
 * MessageTests.Send and returns how many characters it took, calling its callback when it accepts
 * the record. A result of 0 means the record was refused, and the refusal cases pass null
 * callbacks and still get 0.
 */
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output;
using ValbeLia.AlviNo.Domain.Messages.Output;
using ValbeLia.IxtadorAudiometry.Domain;
using ValbeLia.IxtadorAudiometry.Domain.Model;
using ValbeLia.IxtadorCore.Domain.Model;
using Xunit;

namespace ValbeLia.Tests
{
    public class DriverRecordTests
    {
        [Fact]
        public void InstrumentTypeRecordSetsTheRevision()
        {
            string revision = null;
            var record = MessageTests.Send(new InstrumentTypeMessage());

            // 13 is the whole instrument type record: colon, type character, two more characters,
            // the five-character revision, a two-character checksum and CR LF (1 + 1 + 2 + 5 + 2 +
            // 2 = 13).
            Assert.Equal(13, new InstrumentTypeRecord(r => revision = r).ProcessData(record));
            // The revision keeps its leading space, exactly as it sits in the record.
            Assert.Equal(" 3.10", revision);
        }

        [Fact]
        public void ShortDataRecordAsksForTestData()
        {
            var asked = false;
            var record = MessageTests.Send(new ShortDataMessage());

            // A short data record is claimed as one 49-character unit, and claiming it only fires
            // the argument-free request callback.
            Assert.Equal(49, new ShortDataRecord(() => asked = true).ProcessData(record));
            Assert.True(asked);
        }

        [Fact]
        public void TestBatteryRecordHandsOnWhatTheMessageEncodes()
        {
            var sent = new TestBatteryDataMessage();
            var left = sent.LeftEarTestBattery;
            // A heard 35 dB with 60 dB masking on the left at 1000 Hz, a 50 dB no-response on the
            // right at 10000 Hz and a speech score of 20 of 25 give distinct values to check after
            // the round trip.
            left.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F1000).AirConductionTestEar = new Measurement(new Decibel(35), false);
            left.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F1000).AirConductionMaskingEar = new Measurement(new Decibel(60), false);
            sent.RightEarTestBattery.PureToneTestPart.HighFrequencyMeasurement(FrequencyUtil.F10000).AirConductionTestEar = new Measurement(new Decibel(50), true);
            left.SpeechTestPart.NumberCorrect = 20;
            left.SpeechTestPart.NumberPresented = 25;
            string description = null;
            TestBatteryDataMessage received = null;
            var record = MessageTests.Send(sent);

            // The callback receives the description given here together with the decoded message,
            // and the third argument supplies the bone vibrator that ends up on the decoded right
            // ear.
            var claimed = new TestBatteryDataRecord("audiometer", (d, m) => { description = d; received = m; }, () => BoneVibrator.Mastoid)
                .ProcessData(record);

            // 1634 is the full test battery record: colon, 1629 characters of body, a
            // two-character checksum and CR LF.
            Assert.Equal(1634, claimed);
            Assert.Equal("audiometer", description);
            var leftData = received.LeftEarTestBattery.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F1000);
            Assert.Equal(35, (double)leftData.AirConductionTestEar.HearingLevel);
            Assert.False(leftData.AirConductionTestEar.HasNoResponse);
            Assert.Equal(60, (double)leftData.AirConductionMaskingEar.HearingLevel);
            // A slot never set decodes back to null, not to a zero measurement.
            Assert.Null(leftData.BoneConductionTestEar);
            var rightData = received.RightEarTestBattery.PureToneTestPart.HighFrequencyMeasurement(FrequencyUtil.F10000);
            Assert.Equal(50, (double)rightData.AirConductionTestEar.HearingLevel);
            Assert.True(rightData.AirConductionTestEar.HasNoResponse);
            Assert.Equal(20, received.LeftEarTestBattery.SpeechTestPart.NumberCorrect);
            Assert.Equal(25, received.LeftEarTestBattery.SpeechTestPart.NumberPresented);
            Assert.Same(BoneVibrator.Mastoid, received.RightEarTestBattery.PureToneTestPart.BoneVibratorCalibration);
        }

        [Fact]
        public void ARecordOfTheWrongLengthOrTypeClaimsNothing()
        {
            var instrumentType = MessageTests.Send(new InstrumentTypeMessage());
            var shortData = MessageTests.Send(new ShortDataMessage());
            var testBattery = MessageTests.Send(new TestBatteryDataMessage());

            Assert.Equal(0, new InstrumentTypeRecord(null).ProcessData(shortData));
            // This record keeps the 13-character length but has a different type character, so
            // length alone does not get a record claimed.
            Assert.Equal(0, new InstrumentTypeRecord(null).ProcessData(":5" + instrumentType.Substring(2)));
            Assert.Equal(0, new ShortDataRecord(null).ProcessData(instrumentType));
            // The most recent test record is also 49 characters but has its own type, so the short
            // data handler refuses it.
            Assert.Equal(0, new ShortDataRecord(null).ProcessData(MessageTests.Send(new MostRecentTestMessage())));
            Assert.Equal(0, new TestBatteryDataRecord("", null, null).ProcessData(shortData));
            Assert.Equal(0, new TestBatteryDataRecord("", null, null).ProcessData(":7" + testBattery.Substring(2)));
            Assert.Equal(0, new ErrorRecord().ProcessData(testBattery));
        }
    }
}
