/*
 * Checks the encoding and decoding of records on their own. Send pushes one message through a
 * Server that writes into a TestStream and returns the exact text written. The other tests compare
 * that text, decode input text through the message factory, or run single encoders through Encode
 * into a StringWriter.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Communication;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Input;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output.Encoders;
using ValbeLia.AlviNo.Domain.Communication;
using ValbeLia.AlviNo.Domain.Messages;
using ValbeLia.AlviNo.Domain.Messages.Output;
using ValbeLia.IxtadorAudiometry.Domain;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.IxtadorCore.Framework.Exceptions;
using Xunit;

namespace ValbeLia.Tests
{
    public class MessageTests
    {
        internal static string Send(IEncodable message)
        {
            var stream = new TestStream();
            new Server(stream).SendMessage(message);
            // Closing completes the stream's incoming queue, which ends any read the server has
            // waiting on it.
            stream.Close();
            return stream.Sent;
        }

        [Fact]
        public void ServerRaisesAPushbuttonRecordAsItsCommand()
        {
            var stream = new TestStream();
            var server = new Server(stream);
            var received = new ManualResetEventSlim();
            IMessage message = null;
            server.MessageReceivedEvent += m => { message = m; received.Set(); };

            // The characters before the colon are ignored. The event may come after Receive
            // returns, hence the wait of up to five seconds on the reset event.
            stream.Receive("noise:5473\n");

            Assert.True(received.Wait(5000));
            // The text 5473 decodes to the test battery transfer command and not to the most
            // recent data transfer.
            Assert.True(((PushbuttonCodeMessage)message).IsCommand(PushbuttonCodeMessage.Command.TransferTestBatteryDataRecord));
            Assert.False(((PushbuttonCodeMessage)message).IsCommand(PushbuttonCodeMessage.Command.TransferMostRecentDataRecord));
            stream.Close();
        }

        [Fact]
        public void InstrumentTypeRecordCarriesTheRevision()
        {
            // The record is 13 characters long and ends in the checksum B7 followed by CR LF.
            Assert.Equal(":704 3.10B7\r\n", Send(new InstrumentTypeMessage()));
        }

        [Fact]
        public void NackIsRecordTypeFourWithCodeTen()
        {
            // The trailing checksum is 0x3A + 0x34 + 0x31 + 0x30 = 0xCF.
            Assert.Equal(":410CF\r\n", Send(ErrorMessage.Nack));
        }

        [Fact]
        public void ShortDataRecordIs49Characters()
        {
            var record = Send(new ShortDataMessage());
            Assert.Equal(49, record.Length);
            Assert.StartsWith(":5", record);
        }

        [Fact]
        public void MostRecentTestRecordLeavesUntestedValuesBlank()
        {
            var record = Send(new MostRecentTestMessage());
            Assert.Equal(49, record.Length);
            // After the type and the blank-padded fields come the 8000 and 7FFF runs. These are
            // the null test and masking encodings asserted in MeasurementEncoding.
            Assert.StartsWith(":9    3 080007FFF80007FFF 0", record);
        }

        [Fact]
        public void TestBatteryRecordIs1634Characters()
        {
            var message = new TestBatteryDataMessage();
            message.LeftEarTestBattery.PureToneTestPart.LowFrequencyMeasurement(FrequencyUtil.F1000).AirConductionTestEar =
                new Measurement(new Decibel(35), false);
            var record = Send(message);
            Assert.Equal(1634, record.Length);
            // Left ear, 125 Hz then 250, 500, 750 and 1000 Hz: five measurements of four characters each.
            Assert.Equal("0046", record.Substring(2 + 4 * 20, 4));
        }

        [Fact]
        public void ChecksumIsTheSumOfTheCharactersModulo256InHex()
        {
            // The colon counts toward the sum: 0x3A + 0x35 = 0x6F. A null message writes nothing
            // at all.
            Assert.Equal(":56F\r\n", Send(new AdHocMessage("5")));
            Assert.Equal("", Send(null));
        }

        [Fact]
        public void MeasurementEncoding()
        {
            Assert.Equal("0172", Encode(MeasurementEncoder.Instance, new Measurement(new Decibel(35), true)));
            Assert.Equal("00F0", Encode(MeasurementEncoder.Instance, new Measurement(new Decibel(130), false)));
            Assert.Equal("FFD8", Encode(MeasurementEncoder.Instance, new Measurement(new Decibel(-25), false)));
            // A missing measurement has a different code in the plain and the masking encoder, and
            // MaskingInstance decodes 7FFF back to null.
            Assert.Equal("8000", Encode(MeasurementEncoder.Instance, null));
            Assert.Equal("7FFF", Encode(MeasurementEncoder.MaskingInstance, null));

            var decoded = MeasurementEncoder.Instance.Decode(new StringReader("0172"));
            Assert.Equal(35, (double)decoded.HearingLevel);
            Assert.True(decoded.HasNoResponse);
            Assert.Null(MeasurementEncoder.MaskingInstance.Decode(new StringReader("7FFF")));
        }

        [Fact]
        public void The8000HertzInstanceHasItsOwnCode()
        {
            // The encoder is a private nested type, so its static Instance field is reached
            // through reflection.
            var frequencyEncoder = (IEncoder<Hertz>)typeof(MostRecentTestMessage)
                .GetNestedType("FrequencyEncoder", BindingFlags.NonPublic)
                .GetField("Instance").GetValue(null);

            // The special 8000 Hz instance and the ordinary F8000 get different codes, and each
            // decodes to the same instance again, so callers can tell them apart by reference.
            Assert.Equal("12", Encode(frequencyEncoder, MostRecentTestMessage.HighFrequency8000Hertz));
            Assert.Equal("10", Encode(frequencyEncoder, FrequencyUtil.F8000));
            Assert.Same(MostRecentTestMessage.HighFrequency8000Hertz, frequencyEncoder.Decode(new StringReader("12")));
            Assert.Same(FrequencyUtil.F8000, frequencyEncoder.Decode(new StringReader("10")));
        }

        [Fact]
        public void AValueOutsideAFieldsSetIsRefused()
        {
            var message = new ShortDataMessage();
            message.Sisi = new Decibel(2);
            // 2 dB is in the field's allowed set and 3 dB is not. The failed assignment leaves 2
            // dB in place.
            Assert.Throws<ConstraintViolationException>(() => message.Sisi = new Decibel(3));
            // 101 is outside the values the scorer total accepts.
            Assert.Throws<ConstraintViolationException>(() => message.ScorerTotal = 101);
            Assert.Equal(new Decibel(2), message.Sisi);
        }

        [Fact]
        public void AnUnknownRecordTypeGivesAnUnknownMessage()
        {
            // The text is given without the leading colon. Type 8 is not a known input record, so
            // an UnknownMessage comes back instead of null.
            Assert.IsType<UnknownMessage>(Ixtador61InputMessageFactory.Instance.DecodeMessage("8123"));
        }

        [Fact]
        public void UndecodableTextGivesNothing()
        {
            // Empty text, a stray letter and a truncated record all decode to null.
            Assert.Null(Ixtador61InputMessageFactory.Instance.DecodeMessage(""));
            Assert.Null(Ixtador61InputMessageFactory.Instance.DecodeMessage("5x3"));
            Assert.Null(Ixtador61InputMessageFactory.Instance.DecodeMessage("54"));
        }

        private static string Encode<T>(IEncoder<T> encoder, T value)
        {
            var writer = new StringWriter();
            encoder.Encode(writer, value);
            return writer.ToString();
        }
    }
}
