/*
 * Adapts an autonomous plugin to IPosPlugin2 by relaying its data-ready and error events with the
 * wrapper as sender. Because such a plugin gathers its data on its own, incoming data and response
 * subscriptions are accepted and ignored.
 */
using System;
using ForwardContracts;
using DRAREREX.Misc;

namespace MixForward
{
    /// <summary>
    /// IPosPlugin2 face of an autonomous plugin: the plugin gathers its data itself, so ProcessData
    /// does nothing and its results arrive through OnDataReady.
    /// </summary>
    public class AutonomousPluginWrapper : IPosPlugin2
    {
        private readonly IAutonomousPosPlugin _plugin;

        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<ResponseEventArgs> OnResponse
        {
            // Subscriptions are dropped, so no response ever comes from this wrapper.
            add { }
            remove { }
        }
        public event EventHandler<PosErrorEventArgs> OnPosError;

        public AutonomousPluginWrapper(IAutonomousPosPlugin plugin)
        {
            // A null plugin throws ArgumentNullException before any subscription; after that the
            // plugin's events stay tied to this wrapper for its lifetime.
            _plugin = ParameterHelper.CheckNull(plugin);
            _plugin.OnDataReady += onDataReady;
            _plugin.OnPosError += onPosError;
        }

        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
        }

        public string GetPluginType()
        {
            return _plugin.GetPluginType();
        }

        public string GetFullDescription()
        {
            return _plugin.GetFullDescription();
        }

        private void onDataReady(object sender, DataReadyEventArgs e)
        {
            CSU.Call(this, OnDataReady, e);
        }

        private void onPosError(object sender, PosErrorEventArgs e)
        {
            CSU.Call(this, OnPosError, e);
        }
    }
}
