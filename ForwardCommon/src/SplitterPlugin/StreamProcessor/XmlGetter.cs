/*
 * Decodes a byte block with the given encoding and loads it as an XmlDocument. Any exception while
 * reading or parsing, including a null array, is caught. It is raised as OnPosError, and null is
 * returned.
 */
using ForwardContracts;
using System;
using System.IO;
using System.Text;
using System.Xml;


namespace SplitterPlugin.StreamProcessor
{
    internal class XmlGetter : IXmlGetter
    {
        public XmlGetter(Encoding encoding)
        {
            _encoding = encoding;
        }

        public XmlDocument GetXml(byte[] data)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    using (StreamReader sr = new StreamReader(ms, _encoding))
                    {
                        XmlDocument retValue = new XmlDocument();
                        // With no resolver, external resources such as DTDs are not fetched during
                        // Load.
                        retValue.XmlResolver = null;
                        retValue.Load(sr);
                        return retValue;
                    }
                }
            }
            catch (Exception e)
            {
                // With no subscriber, a failure shows up only as the null return.
                if (OnPosError != null)
                {
                    OnPosError(this, new PosErrorEventArgs(e));
                }
            }

            return null;
        }

        #region Признак ошибки

        public event EventHandler<PosErrorEventArgs> OnPosError;

        #endregion

        private Encoding _encoding;
    }
}
