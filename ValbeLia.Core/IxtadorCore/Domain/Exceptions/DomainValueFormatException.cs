using System;

namespace ValbeLia.IxtadorCore.Domain.Exceptions
{
    /// <summary>
    /// Thrown when text cannot be read as a domain value.
    /// </summary>
    public class DomainValueFormatException : FormatException
    {
        public DomainValueFormatException(string typeName, string text)
            : base(string.Format("'{0}' is not a {1} value.", text, typeName))
        {
        }
    }
}
