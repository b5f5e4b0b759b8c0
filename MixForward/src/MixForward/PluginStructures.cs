/*
 * Holds the plugin-loading contracts: a loader that lists DLLs under a base path and loads one
 * module, delegates for load start, error, progress and end, and the port type names.
 */
using System.Collections.Specialized;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace MixForward {
	public interface IModuleLoader<PluginT> where PluginT : class {
		StringCollection GetDlls(string basePath);
		PluginT			 LoadLibrary(string fullModulePath);
	}

	public delegate void LoadStart		 (string	szFolder);
	public delegate void LoadError		 (string	szErrorModule);
	public delegate void LoadProcess	 (string	szNameModule, int nPercent);
	public delegate void LoadEnd		 (int		nModuleLoaded);

  /// <summary>
  /// ServerFactory uses these strings as dictionary keys, so a configured value must match one
  /// exactly.
  /// </summary>
  static class PortType
  {
    public const string TCPIP = "TCP";
    public const string UDP = "UDP";
    public const string RS232 = "RS232";
    public const string MSMQ = "MSMQ";
    public const string PLUGIN = "PLUGIN";
  }

}
