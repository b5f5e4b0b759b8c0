/*
 * Contract for a logger that is configured from a file path and writes at five severity levels,
 * each taking an entry object with or without an exception.
 */
using log4net;
using System;
using System.Diagnostics;

namespace DRAREREX.Framework.Utility.Logging
{
    internal interface ILogger
    {
        void Configure(string configFile);

        void Debug(Object logEntry);
        void Debug(Exception t, Object logEntry);
        void Info(Object logEntry);
        void Info(Exception t, Object logEntry);
        void Warn(Object logEntry);
        void Warn(Exception t, Object logEntry);
        void Error(Object logEntry);
        void Error(Exception t, Object logEntry);
        void Fatal(Object logEntry);
        void Fatal(Exception t, Object logEntry);
    }
}
