/*
 * Translate stores the caller's output list, then feeds the input bytes to a BlockSplitter that
 * looks for the <TransactionBlock> and </TransactionBlock> markers. Each completed block raises
 * onDataReady during that same AddBytes call. The handler decodes the block as code page 1251 XML
 * and appends a pair of StationNumber text and document to the stored list. Parse failures are
 * passed on through OnPosError. The splitter keeps its buffer across calls, so a block may span
 * several Translate calls and lands in the list of the call that completes it.
 */
using ForwardCommon.StreamProcessor;
using SplitterPlugin.StreamProcessor;
using ForwardContracts;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;


namespace SplitterPlugin.Plugin
{
    public class SplitterPlugin : IPosPlugin
    {
        public SplitterPlugin()
        {
            // Subscribed once here, so each completed block and each parse error reaches this
            // instance for its whole life.
            _splitter.OnDataReady += onDataReady;
            _xmlGetter.OnPosError += onXmlError;
        }

        /// <summary>
        /// A value that is not a byte[] becomes null, which AddBytes ignores, so nothing is added
        /// and 0 is still returned.
        /// </summary>
        public IReturnType Translate(object in_Val, ref List<KeyValuePair<string, object>> out_Val)
        {
            // This must be set before AddBytes, because onDataReady writes into _out while the
            // splitter runs.
            _out = out_Val;

            // Пишем в разделитель
            _splitter.AddBytes(in_Val as byte[]);
            // разделитель запустит onDataReady при дополнении данных структурой xml (см. ниже)

            // Возвращаем 0, если все в порядке
            return new SplitterReturnType();
        }

        private void onDataReady(object sender, DataReadyArgs e)
        {
            XmlDocument doc = _xmlGetter.GetXml(e.Data);
            if (doc != null)
            {
                // The indexer returns the first child element with this name. For a document whose
                // root is TransactionBlock, that is the root. A block without StationNumber is
                // dropped silently.
                XmlNode blockNode = doc[BLOCK_NODE];
                if (blockNode != null)
                {
                    XmlNode clientNode = blockNode[CLIENT_NODE];
                    if (clientNode != null)
                    {
                        // Добавляем очередной обсообленный документ в выходной список
                        _out.Add(new KeyValuePair<string, object>(clientNode.InnerText, doc));
                    }
                }
            }
        }

        private void onXmlError(object sender, PosErrorEventArgs e)
        {
            // The handler is copied to a local first so it cannot turn null between the check and
            // the call.
            EventHandler<PosErrorEventArgs> handler = OnPosError;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        #region Признак ошибки

        public event EventHandler<PosErrorEventArgs> OnPosError;

        #endregion

        public string GetPluginType()
        {
            return PLUGIN_TYPE;
        }

        public string GetFullDescription()
        {
            return PLUGIN_DESCR;
        }

        #region "Константы"

        private static readonly string PLUGIN_TYPE = "SplitterPlugin";
        private static readonly string PLUGIN_DESCR = "Plugin for splitting single XML byte stream into different clients";

        private static readonly string BLOCK_NODE = "TransactionBlock";

        // начало и конец блока транзакции
        private static readonly string START_BLOCK = String.Format("<{0}>", BLOCK_NODE);
        /// <summary>
        /// The markers are ASCII bytes, and these bytes are identical in code page 1251, so they
        /// match the stream the parser decodes.
        /// </summary>
        private static readonly string END_BLOCK = String.Format("</{0}>", BLOCK_NODE);

        // выходной элемент номера клиента
        private static readonly string CLIENT_NODE = "StationNumber";
        /// <summary>
        /// Кодировка анализируемого потока входящих байт
        /// </summary>
        private static readonly int CODE_PAGE = 1251;

        #endregion

        // Выходной список
        private List<KeyValuePair<string, object>> _out;

        // Класс разделения потоков
        private IByteStreamSplitter _splitter = new BlockSplitter(Encoding.ASCII.GetBytes(START_BLOCK), Encoding.ASCII.GetBytes(END_BLOCK));

        // Класс получения структуры xml из потока данных - необходимо, так как в потоке структура добавляется раньше любых изменений
        private IXmlGetter _xmlGetter = new XmlGetter(Encoding.GetEncoding(CODE_PAGE));
    }

    class SplitterReturnType : IReturnType
    {
        /// <summary>
        /// Zero means success. Failures never appear here and are reported only through OnPosError.
        /// </summary>
        public long Result() { return 0; }
        public string GetMessageError() { return null; }
        public object GetErrorForPos() { return null; }
        public object GetErrorData() { return null; }
    }
}
