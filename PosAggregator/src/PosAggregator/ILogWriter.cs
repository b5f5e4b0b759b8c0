/*
 * Minimal sink that takes one log message string; the main form implements it.
 */
using DRAREREX.GUI;
using DRAREREX.Misc;
using DRAREREX.Clients.Interface;
using System.Windows.Forms;

namespace PosAggregator
{
  public interface ILogWriter
  {
    void WriteLog(string msg);
  }
}
