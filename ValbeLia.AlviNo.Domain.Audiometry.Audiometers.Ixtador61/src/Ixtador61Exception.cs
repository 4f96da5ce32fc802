using System;

namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
    /// <summary>
    /// Exception for this driver. The given text is its Message, and is also kept in a private
    /// field.
    /// </summary>
    internal class Ixtador61Exception : Exception
    {
        string message;
        public Ixtador61Exception(string message) : base(message)
        {
            this.message = message;
        }
    }
}
