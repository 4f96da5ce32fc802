using System;

namespace ValbeLia.IxtadorCore.Framework.Exceptions
{
    /// <summary>
    /// Thrown when a value outside a field's allowed values or range is set.
    /// </summary>
    public class ConstraintViolationException : ArgumentException
    {
        public ConstraintViolationException(string message)
            : base(message)
        {
        }
    }
}
