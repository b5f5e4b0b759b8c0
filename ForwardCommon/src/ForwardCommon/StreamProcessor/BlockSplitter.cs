using System;
using System.Collections.Generic;

namespace ForwardCommon.StreamProcessor
{
    /// <summary>
    /// Splits a byte stream into blocks that begin with the start pattern and end with the end
    /// pattern, raising OnDataReady once per completed block.
    /// </summary>
    internal class BlockSplitter : IByteStreamSplitter
    {
        /// <summary>
        /// Плагин для разделения потока байтов на отдельные блоки транзакций чека. Учавствует старт- и конечно- блоки.
        /// start-блоки срабатывают даже в теле -end блока. Все -start блоки будут разбиты заново.
        /// </summary>
        /// <param name="startBlock">Байты начального блока</param>
        /// <param name="endBlock">Байты конечного блока</param>
        public BlockSplitter(byte[] startBlock, byte[] endBlock)
        {
            // Set throws ArgumentNullException on a null pattern, so both markers must be
            // non-null.
            _startFinder.Set(startBlock);
            _endFinder.Set(endBlock);
        }

        /// <summary>
        /// A null array is ignored; bytes are fed one at a time, so a marker split across two calls
        /// is still found.
        /// </summary>
        public void AddBytes(byte[] bytes)
        {
            if (bytes != null)
            {
                foreach (byte b in bytes)
                {
                    // Finder state and the buffer persist between calls, so this instance must not
                    // be fed from two streams at once.
                    addByte(b);
                }
            }
        }

        public event EventHandler<DataReadyArgs> OnDataReady;

        /// <summary>
        /// Добавляем очередной байт из потока и проверяем его в энкодерах startFinder и endFinder
        /// </summary>
        private void addByte(byte b)
        {
            // Если мы в режиме записи - сначала добавляем байт, потом проверяем его в энкодерах
            if (_writing)
            {
                // если мы в режиме чтения - всегда добавляем байты
                _buffer.Add(b);
            }

            // если найден новый startBlock - (пере)начинаем запись в буфер
            bool startFound = _startFinder.Find(b);

            // если найден endBlock - отдаем буфер в обработчик и начинаем "вакуум" - игнорируем весь входящий поток
            bool endFound = _endFinder.Find(b);
            // Start is checked after the byte was appended, so on a restart the buffer is wiped
            // and refilled with the whole start pattern; a start inside an open block discards
            // everything before it.
            if (startFound)
            {
                _writing = true;
                _buffer.Clear();
                // The start pattern bytes have already been consumed by the finder, so they are
                // restored here to keep the block's opening marker.
                _buffer.AddRange(_startFinder.GetPattern());
            }
            if (endFound && _writing)
            {
                // An end marker seen while not writing is ignored, so the buffer left from the
                // last block is not raised again.
                _writing = false;
                // если буфер пуст или нет подписчиков - выходим.
                if (OnDataReady != null)
                {
                    // Пустой буфер в обработчик не передается
                    int bufferLength = _buffer.Count;
                    // Before any start marker the buffer is empty, so an end marker at the very
                    // beginning of the stream raises nothing.
                    if (bufferLength > 0)
                    {
                        byte[] result = new byte[bufferLength];
                        // A fresh array is handed out so subscribers never share the live buffer.
                        _buffer.CopyTo(0, result, 0, bufferLength);
                        OnDataReady(this, new DataReadyArgs(result));
                    }
                }
            }
        }

        /// <summary>
        /// Буфер, куда записываются все входящие байты для дальнейшей обработки
        /// </summary>
        private List<byte> _buffer = new List<byte>();
        /// <summary>
        /// Признак, пишется ли в буфер
        /// </summary>
        private bool _writing;
        /// <summary>
        /// Поисковик стартового блока
        /// </summary>
        private CPatStr _startFinder = new CPatStr();
        /// <summary>
        /// Поисковик конечного блока
        /// </summary>
        private CPatStr _endFinder = new CPatStr();
    }
}
