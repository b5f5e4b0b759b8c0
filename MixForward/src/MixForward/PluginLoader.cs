using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using ForwardContracts;

namespace MixForward
{
    /// <summary>
    /// Finds plugins among the DLLs in MixForward.exe's folder.
    /// </summary>
    internal class PluginLoader : IModuleLoader<IBasePosPlugin>
    {
        public static readonly PluginLoader Instance = new PluginLoader();

        /// <summary>
        /// A new instance of the plugin whose GetPluginType() is name, or null when there is none.
        /// </summary>
        public IBasePosPlugin GetPosTranslator(string name)
        {
            foreach (string dll in GetDlls(Path.GetDirectoryName(typeof(PluginLoader).Assembly.Location)))
            {
                IBasePosPlugin plugin = LoadLibrary(dll, name);
                if (plugin != null)
                {
                    return plugin;
                }
            }
            return null;
        }

        public StringCollection GetDlls(string basePath)
        {
            StringCollection dlls = new StringCollection();
            dlls.AddRange(Directory.GetFiles(basePath, "*.dll"));
            return dlls;
        }

        /// <summary>
        /// A new instance of the first plugin in the module, or null.
        /// </summary>
        public IBasePosPlugin LoadLibrary(string fullModulePath)
        {
            return LoadLibrary(fullModulePath, null);
        }

        private IBasePosPlugin LoadLibrary(string fullModulePath, string name)
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(fullModulePath).GetTypes();
            }
            catch (Exception)
            {
                // Not a .NET module, or one whose dependencies are missing: it holds no plugin.
                return null;
            }

            foreach (Type type in types)
            {
                if (!typeof(IBasePosPlugin).IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                {
                    continue;
                }
                IBasePosPlugin plugin = (IBasePosPlugin)Activator.CreateInstance(type);
                if (name == null || plugin.GetPluginType() == name)
                {
                    return plugin;
                }
                IDisposable disposable = plugin as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            return null;
        }
    }
}
