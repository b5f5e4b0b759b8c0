/*
 * Declares a logging contract with five severity levels, each taking an entry with or without an
 * exception, plus Configure, which takes a configuration file path.
 */
using System;

namespace DRAREREX.Framework.Utility.Logging
{
  internal interface ILogger
  {
    void Configure(string configFile);
    void Debug(object logEntry);
    void Debug(Exception t, object logEntry);
    void Info(object logEntry);
    void Info(Exception t, object logEntry);
    void Warn(object logEntry);
    void Warn(Exception t, object logEntry);
    void Error(object logEntry);
    void Error(Exception t, object logEntry);
    void Fatal(object logEntry);
    void Fatal(Exception t, object logEntry);
  }
}
