/*
 * Carries ComHelper failures and prefixes the message text, so "busy" becomes "ComHelper error.
 * busy".
 */
using System;

namespace ComPortNative
{
    /// <summary>
    /// Exception thrown by ComHelper
    /// </summary>
    public partial class ComHelperException : Exception
    {
        int _errorCode;

        public ComHelperException(string message)
            : base(string.Format("ComHelper error. {0}", message))
        {

        }

        /// <summary>
        /// Stays zero when built from a message.
        /// </summary>
        public int ErrorCode
        {
            get { return _errorCode; }
        }
    }
}
