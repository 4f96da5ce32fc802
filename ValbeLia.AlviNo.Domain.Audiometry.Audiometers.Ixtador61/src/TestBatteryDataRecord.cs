/*
 * Recognizes the instrument's test battery record in received text and decodes its message into a
 * TestBatteryDataMessage. When a bone vibrator supplier yields a value, that value replaces the
 * calibration on both ears. The battery then goes to the handler along with the instrument
 * description. Returning the record length tells the caller that the whole text was claimed.
 */
using System;
using System.IO;
using ValbeLia.IxtadorAudiometry.Domain.Model;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Model;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
    /// <summary>
    /// Matches 1634-character records with '6' at index 1: ":" + the test battery message + 2
    /// checksum digits + "\r\n". The message is decoded and handed to the handler.
    /// </summary>
    internal class TestBatteryDataRecord : IRemoteRecord
    {
        private const int LENGTH = 1634;
        private const char RECORD_TYPE = '6';
        private const int FRAMING_LENGTH = 5;

        private readonly string description;
        private readonly AudiometerTestBatteryChangeHandler testBatteryChangeHandler;
        private readonly Func<BoneVibrator> specificBoneConductor;

        public TestBatteryDataRecord(string description, AudiometerTestBatteryChangeHandler testBatteryChangeHandler,
            Func<BoneVibrator> specificBoneConductor)
        {
            this.description = description;
            this.testBatteryChangeHandler = testBatteryChangeHandler;
            this.specificBoneConductor = specificBoneConductor;
        }

        public int ProcessData(string receivedData)
        {
            // The length test runs first, so reading index 1 cannot run past the end of shorter
            // text. Any other text returns 0 and stays for other parsers.
            if (receivedData.Length != LENGTH || receivedData[1] != RECORD_TYPE)
            {
                return 0;
            }
            // Skips the leading ':' and takes 1634 - 5 = 1629 characters, indices 1 to 1629. This
            // leaves the two checksum digits and the line ending out of the decoded message.
            var testBattery = new TestBatteryDataMessage(new StringReader(receivedData.Substring(1, LENGTH - FRAMING_LENGTH)));
            var boneVibrator = specificBoneConductor == null ? null : specificBoneConductor();
            if (boneVibrator != null)
            {
                // Both ears get the same override before the handler sees the battery. When the
                // supplier is null or returns null, the decoded calibration stays.
                testBattery.LeftEarTestBattery.PureToneTestPart.BoneVibratorCalibration = boneVibrator;
                testBattery.RightEarTestBattery.PureToneTestPart.BoneVibratorCalibration = boneVibrator;
            }
            if (testBatteryChangeHandler != null)
            {
                testBatteryChangeHandler(description, testBattery);
            }
            return receivedData.Length;
        }
    }
}
