/*
 * Adapts a plugin that translates raw bytes into key/value results to the event-driven IPosPlugin2
 * interface. ProcessData passes the bytes to the wrapped plugin's Translate, then raises
 * OnDataReady once per returned pair, in list order. A nonzero result is reported afterwards
 * through OnPosError, the same route the wrapped plugin's own errors take via the handler hooked
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using ForwardContracts;
using DRAREREX.Misc;
using System.Xml;

namespace MixForward
{
    /// <summary>
    /// 封装所有的非穿透式IPosPlugin。
    /// </summary>
    public class PosPluginWrapper : IPosPlugin2
    {
        private readonly IPosPlugin _plugin;

        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<ResponseEventArgs> OnResponse {
            // add and remove ignore the handler, so subscribers to OnResponse are never stored and
            // never called.
            add { }
            remove { }
        }
        public event EventHandler<PosErrorEventArgs> OnPosError;

        public PosPluginWrapper(IPosPlugin plugin)
        {
            if (plugin == null) throw new ArgumentNullException();
            _plugin = plugin;

            // Errors the wrapped plugin raises on its own are re-raised as this wrapper's
            // OnPosError.
            _plugin.OnPosError += onPosError;
        }

        #region IPosPlugin2 Members

        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            List<KeyValuePair<string,object>> list = new List<KeyValuePair<string,object>>();
            IReturnType retValue = _plugin.Translate(data, ref list);

            foreach (KeyValuePair<string, object> pair in list)
            {
                DataReadyEventArgs e = null;
                // XmlDocument values use the XML constructor; anything else goes through "as
                // string", so a value that is neither becomes null.
                if (pair.Value is XmlDocument)
                {
                    e = new DataReadyEventArgs(pair.Key, pair.Value as XmlDocument);
                }
                else //null or string
                {
                    e = new DataReadyEventArgs(pair.Key, pair.Value as string);
                }

                if (OnDataReady != null)
                {
                    OnDataReady(this, e);
                }
            }

            // Checked only after every pair has been raised, so consumers get the data even when
            // the result is an error; e.g. Result 3 with message "bad" gives "3 [bad]".
            if (retValue.Result() != 0)
            {
                string errorString = string.Format("{0} [{1}]",retValue.Result(), retValue.GetMessageError());
                onPosError(this, new PosErrorEventArgs(new Exception(errorString)));
            }
        }

        #endregion

        #region IBasePosPlugin Members

        /// <summary>
        /// 返回被封装插件的类型
        /// </summary>
        public string GetPluginType()
        {
            return _plugin.GetPluginType();
        }

        /// <summary>
        /// 返回被封装插件的完整描述
        /// </summary>
        public string GetFullDescription()
        {
            return _plugin.GetFullDescription();
        }

        #endregion

        private void onPosError(object sender/*鉴于Plugin有时候会传递null值，所以不能使用IPosPlugin*/, PosErrorEventArgs e)
        {
            // The incoming sender is ignored, because it may be null; this wrapper is passed
            // instead.
            CSU.Call(this, OnPosError, e);
        }
    }
}
