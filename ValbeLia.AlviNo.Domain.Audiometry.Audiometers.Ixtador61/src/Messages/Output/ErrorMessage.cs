/*
 * Error message with record type 4 that carries an integer error code. Nack, with code 10, is the
 * only defined error and has a shared ready-made instance. Encoding writes the base record type
 * followed by the error code field. Type 4 has no entry in the input factory, so this class is
 * only built for sending.
 */
using System.IO;
using ValbeLia.IxtadorCore.Domain.Communication;
using ValbeLia.IxtadorCore.Framework;
using ValbeLia.IxtadorCore.Util;
using ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Encoders;
using ValbeLia.AlviNo.Domain.Messages;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61.Messages.Output
{
    public class ErrorMessage : Message
    {
        public sealed class Error : Enumeration<Error>
        {
            public static readonly Error
                Nack = new Error("Nack", 10);

            private Error(string moniker, int errorCode)
                : base(moniker)
            {
                ErrorCode = errorCode;
            }

            public int ErrorCode { get; private set; }
        }

        private readonly FieldFactory fieldFactory =
            new FieldFactory(Ixtador61EncoderFactory.Instance);

        private const int RecordTypeValue = 4;

        /// <summary>
        /// A shared instance; it is built once with the Nack code and its fields have no setters
        /// here.
        /// </summary>
        public static ErrorMessage Nack = new ErrorMessage(Error.Nack);

        private readonly Field<int> errorCodeField;

        public ErrorMessage(Error errorValue) : base(RecordTypeValue)
        {
            ErrorValue = ArgumentUtil.VerifyMandatoryArgument(errorValue, "errorValue");
            // The code comes from the given Error, so Nack is encoded as 10.
            fieldFactory.Create(out errorCodeField,
                2, 0, int.MaxValue, errorValue.ErrorCode);
        }

        public Error ErrorValue { get; private set; }

        /// <summary>
        /// Compares codes only; null returns false.
        /// </summary>
        public bool IsError(Error errorValue)
        {
            if (null == errorValue)
                return false;
            return errorCodeField.Value == errorValue.ErrorCode;
        }

        /// <summary>
        /// The record type is written first, then the error code.
        /// </summary>
        public override void Encode(TextWriter textWriter)
        {
            base.Encode(textWriter);
            fieldFactory.Encode(textWriter);
        }
    }
}
