using System;

namespace ValbeLia.IxtadorCore.Domain.Communication
{
    /// <summary>
    /// Thrown when the text being decoded is not the kind of message being read.
    /// </summary>
    public class IncompatibleStreamContentException : Exception
    {
    }
}
