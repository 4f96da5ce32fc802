using System;

namespace ValbeLia.IxtadorCore.Util
{
    public static class ArgumentUtil
    {
        /// <summary>
        /// Returns the argument, or throws ArgumentNullException naming it when it is null.
        /// </summary>
        public static T VerifyMandatoryArgument<T>(T argument, string name) where T : class
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
            return argument;
        }
    }
}
