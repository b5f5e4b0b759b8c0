/*
 * Contract for a sink that receives one log message string.
 */
using log4net;
using DRAREREX.Framework.Utility.Logging;

namespace DRAREREX.Logger
{
    internal interface ILoggerEvents
    {
        void WriteLine(string message);
    }
}
