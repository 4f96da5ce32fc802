/*
 * Push-button code message with record type 5, carrying a function code and a sub-function
 * character. It is either built from a Command for sending or decoded from text, in which case the
 * base class reads the record type first. IsCommand matches a decoded message against the named
 * commands. Encoding writes the base record-type field followed by this message's two fields.
 */
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Framework;
using ValbeLia.IxtadorCore.Util;
using ValbeLia.AlviNo.Domain.Messages;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Input
{
    public class PushbuttonCodeMessage : Message
    {
        public sealed class Command : Enumeration<Command>
        {
            private Command(string moniker, int functionCode, char subFunctionCode)
                : base(moniker)
            {
                FunctionCode = functionCode;
                SubFunctionCode = subFunctionCode;
            }

            public int FunctionCode { get; private set; }
            public char SubFunctionCode { get; private set; }

            /// <summary>
            /// Several commands share function code 47 and differ only by sub-code, so both values
            /// must be compared to tell them apart.
            /// </summary>
            public static readonly Command
                QuasarDataErase = new Command(
                    "QuasarDataErase",
                    36,
                    '1'),
                Save = new Command(
                    "Save",
                    41,
                    '0'),
                TransferUnitIdRecord = new Command(
                    "TransferUnitIdRecord",
                    43,
                    '0'),
                TransferShortDataRecord16 = new Command(//16 for Otoscan 16.0 mode
                    "TransferShortDataRecord",
                    47,
                    '1'),
                TransferShortDataRecord61 = new Command(//61 for Otoscan 61.0 mode
                    "TransferShortDataRecord",
                    47,
                    '2'),
                TransferTestBatteryDataRecord = new Command(
                    "TransferTestBatteryDataRecord",
                    47,
                    '3'),
                TransferMostRecentDataRecord = new Command(
                    "TransferMostRecentDataRecord",
                    47,
                    '4');                    
        }

        /// <summary>
        /// Holds only the function and sub-function fields; the record type lives in the base
        /// class's own factory.
        /// </summary>
        private readonly FieldFactory fieldFactory = new FieldFactory(Encoders.Ixtador61EncoderFactory.Instance);

        public const int RecordTypeValue = 5;

        private Field<int> functionCodeField;
        private Field<char> subFunctionCodeField;

        public PushbuttonCodeMessage(Command command) : base(RecordTypeValue)
        {
            command = ArgumentUtil.VerifyMandatoryArgument(command, "command");
            CtorHelper();
            functionCodeField.Value = command.FunctionCode;
            subFunctionCodeField.Value = command.SubFunctionCode;
        }

        /// <summary>
        /// The base constructor has already consumed the record type from the same reader.
        /// CtorHelper must run before Decode so that the fields exist to receive values.
        /// </summary>
        public PushbuttonCodeMessage(TextReader streamReader) : base(streamReader)
        {
            // Text carrying a record type other than 5 is rejected with
            // IncompatibleStreamContentException.
            if (RecordTypeValue != RecordType)
            {
                throw new IncompatibleStreamContentException();
            }
            CtorHelper();
            fieldFactory.Decode(streamReader);
        }

        private void CtorHelper()
        {
            fieldFactory.Create(out functionCodeField, 2, 0, int.MaxValue);
            fieldFactory.Create(out subFunctionCodeField);            
        }

        public int FunctionCode { get { return functionCodeField.Value; } }
        public char SubFunctionCode { get { return subFunctionCodeField.Value; } }

        /// <summary>
        /// The base writes the record type first, then this message's fields follow.
        /// </summary>
        public override void Encode(TextWriter textWriter)
        {
            base.Encode(textWriter);
            fieldFactory.Encode(textWriter);
        }

        /// <summary>
        /// A null command returns false. For example, a message with 47 and '3' matches only
        /// TransferTestBatteryDataRecord.
        /// </summary>
        public bool IsCommand(Command command)
        {
            if (null == command)
                return false;
            return functionCodeField.Value == command.FunctionCode &&
                subFunctionCodeField.Value == command.SubFunctionCode;
        }
    }
}
